/*
 * Checks one resource's ACL against the ACLs of its direct children and reports list-access
 * problems as hints. AnalyzeBottomUpResource builds a ListAccessAnalyzerContext and appends every
 * hint to its Hints list. It first sorts the resource's entries into list-group,
 * list-content-group and deny-list-group entries. It then compares the accounts with explicit
 * entries on the children against the members of the resource's list groups, as resolved through
 * the context's AccountCache, and suggests members to add and members to remove. The private
 * helpers count the children's explicit entries and collect distinct list-group account
 * references, while IsApplicable and the folder-level overrides limit which resources are
 * analyzed.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.analyzers
{
	/// <summary>
	/// Looks only at the direct children passed in, never at deeper descendants, and reports its
	/// findings as hints rather than as modify actions.
	/// </summary>
	public sealed class ListAccessObjectTreeDirectChildrenOnlyAnalyzer : ListAccessObjectTreeAnalyzer
	{
		/// <summary>
		/// Returned as AnalyzerId and stamped as SourceAnalyzer on every hint this class creates.
		/// </summary>
		public const string Id = "fs.listAccess.directChildrenOnly";

		public override string AnalyzerId
		{
			get { return Id; }
		}

		/// <summary>
		/// Returns null when the resource has no ACL, or when neither hints nor actions were
		/// produced; otherwise returns one result that wraps all of the context's hints.
		/// </summary>
		protected override AnalyzerResultData AnalyzeBottomUpResource(ServiceManager serviceManager, ListAccessAnalyzerConfigurationData analyzerConfiguration, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult, ResourceData[] childrenResources, ResourceAnalysisResultData[] childrenAnalysisResults)
		{
			// Every later ACE query dereferences resource.Acl, so a resource without an ACL is
			// skipped here.
			if (resource.Acl == null)
				return null;

			var listAccessAnalyzerContext = new ListAccessAnalyzerContext(serviceManager, analyzerConfiguration, resource, resourceAnalysisResult, childrenResources, childrenAnalysisResults);
			
			var actions = new List<ModifyActionData>();

			var listGroupSids = new List<AccountReferenceData>();

			var requiredListGroupHintAdded = false;

			// Null children are dropped before keying by Uri; ToDictionary throws if two children
			// share the same Uri.
			var childrenResourcesByUri = childrenResources.Where(childResource => childResource != null).ToDictionary(childResource => childResource.Uri, childResource => childResource);

			//find list group sids
			var allowAccessControlListEntries = resource.Acl.Aces.Where(ace => !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer) && IsListGroupAce(ace)).ToList();

			// Each non-blacklisted list-content-group entry gets its own hint, which carries that
			// entry as its parameter.
			foreach (AccessControlListEntryData ace in resource.Acl.Aces.Where(ace => !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer) && IsListContentGroupAce(ace)).ToList())
			{
				listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
				{
					SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
					TechnologyId = 2,
					SystemEntryPointId = resource.SystemEntryPointId,
					ObjectUri = resource.Uri,
					Explanations = new LanguageStringData[] { 6216.ToLanguageString() },
					HintId = 1000,
					HintParameters = new Dictionary<string, object>() { { "ACE", ace } }
				});
			}

			// Deny list-group entries are reported only when configured for removal; the same flag
			// also decides whether blacklistGroupMembers is collected later.
			if (analyzerConfiguration.RemoveDenyListGroup)
			{
				foreach (AccessControlListEntryData ace in resource.Acl.Aces.Where(ace => !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer) && IsDenyListGroupAce(ace)).ToList())
				{
					listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
					{
						SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
						TechnologyId = 2,
						SystemEntryPointId = resource.SystemEntryPointId,
						ObjectUri = resource.Uri,
						Explanations = new LanguageStringData[] { 6217.ToLanguageString() },
						HintId = 1000,
						HintParameters = new Dictionary<string, object>() { { "ACE", ace } }
					});
				}
			}

			// Stays empty unless allowed list-group entries are configured and this resource is
			// within UntilLevel; for example, UntilLevel 2 covers depths 0 to 2. These entries are
			// not filtered against the blacklist.
			var allowedListGroupMemberAccessControlListEntries = new List<AccessControlListEntryData>();
			if (analyzerConfiguration.AllowedListGroupEntries != null && analyzerConfiguration.AllowedListGroupEntries.UntilLevel >= resource.Depth)
			{
				allowedListGroupMemberAccessControlListEntries = resource.Acl.Aces.Where(ace => analyzerConfiguration.AllowedListGroupEntries.AllowedListGroupAccountReferences.Any((sid) => AccountComparer.Equals(ace.AccountReference, sid)) && IsListGroupAce(ace)).ToList();
			}

			// The allowed entries go in first, so their references come first; findListGroup skips
			// duplicates, so an account that appears in both lists is added only once.
			findListGroup(allowedListGroupMemberAccessControlListEntries, listGroupSids);

			findListGroup(allowAccessControlListEntries, listGroupSids);
			
			// Existing list groups are reported as removable when no child has an explicit,
			// non-blacklisted entry. A failed count returns -1, which does not equal zero, so no
			// hint is raised in that case.
			if (getChildrenExplicitCount(childrenResources, analyzerConfiguration) == 0 && listGroupSids.Count > 0)
			{
				//no explicit permisstion for list access group --> empty list group can be removed 
				var listGroupMembersArray = listGroupSids.ToList();

				listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
				{
					SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
					TechnologyId = 2,
					SystemEntryPointId = resource.SystemEntryPointId,
					ObjectUri = resource.Uri,
					Explanations = new LanguageStringData[] { 6206.ToLanguageString() },
					HintId = 1000,
					HintParameters = new Dictionary<string, object>() { { "AccountReferences", listGroupMembersArray.ToArray() } }
				});
			}
						
			// No list group may mean that one is required, exactly one is the expected state, and
			// two or more are reported together with all their accounts.
			switch (allowAccessControlListEntries.Count)
			{
				case 0:
				{
					// A required-group hint is raised when the children have explicit entries,
					// unless the resource is a share that already holds allowed list-group
					// entries. Setting the flag skips the membership comparison further down.
					if (getChildrenExplicitCount(childrenResources, analyzerConfiguration) > 0 && !(listAccessAnalyzerContext.IsShare && allowedListGroupMemberAccessControlListEntries.Count != 0))
					{
						//no list groups but children with explicit objects --> an empty list group is required
						requiredListGroupHintAdded = true;
						listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
						{
							SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
							TechnologyId = 2,
							SystemEntryPointId = resource.SystemEntryPointId,
							ObjectUri = resource.Uri,
							Explanations = new LanguageStringData[] { 6207.ToLanguageString() },
							HintId = 1001,
							HintParameters = new Dictionary<string, object>()
						});
					}

					break;
				}
				case 1:
				{
					break;
				}
				default:
				{
					listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
					{
						SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
						TechnologyId = 2,
						SystemEntryPointId = resource.SystemEntryPointId,
						ObjectUri = resource.Uri,
						Explanations = new LanguageStringData[] { 6208.ToLanguageString() },
						HintId = 1002,
						HintParameters = new Dictionary<string, object>() { { "AccountReferences", allowAccessControlListEntries.Select(ace => ace.AccountReference).ToArray() } }
					});

					break;
				}
			}

            //add all children ListGroups to Member of ListLists
		    var memberOfAccounts = new AccountData[0];
            var listGroupMembers = new List<AccountReferenceData>();
		    // When a required-group hint was raised, memberOfAccounts stays empty, so the whole
		    // membership block at the end is skipped.
		    if (!requiredListGroupHintAdded)
		    {
                // Resolves the accounts behind the allow list-group entries at the resource's read
                // time; these act as the list groups whose members are compared.
                memberOfAccounts = listAccessAnalyzerContext.AccountCache.GetAccountsByReference(resource.ReadTime, allowAccessControlListEntries.Select(acle => acle.AccountReference).ToArray(), false);

                // Gathers account references from all children's ACEs; Union inside Aggregate uses
                // default equality, so the final Distinct applies AccountComparer. Because &&
                // binds tighter than ||, an entry qualifies when it is resolved, non-inherited and
                // not blacklisted, or whenever it is a list-group ACE.
                listGroupMembers = childrenResourcesByUri.Values
                    .Where((scanResult) => scanResult != null)
                    .Aggregate(new List<AccountReferenceData>(), ((members, scanResult) =>
                        members.Union(
                            scanResult.Acl.Aces
                                .Where(ace => !listAccessAnalyzerContext.AccountCache.IsUnresolved(resource.ReadTime, ace.AccountReference, false) && !ace.IsInherited && analyzerConfiguration.BlackListAccountReferences != null && !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer) || IsListGroupAce(ace))
                                .Select(ace => ace.AccountReference)
                                .ToArray()
                        ).ToList()
                    ))
                    .Distinct(AccountComparer)
                    .ToList();
            }

            var blacklistGroupMembers = new List<AccountReferenceData>();
            if (analyzerConfiguration.RemoveDenyListGroup)
            {
                // Explicit, resolved, non-blacklisted deny list-group accounts on the children;
                // these accounts are never proposed as new list-group members.
                blacklistGroupMembers = childrenResourcesByUri.Values
                    .Where((scanResult) => scanResult != null)
                    .Aggregate(new List<AccountReferenceData>(), ((members, scanResult) => 
                        members.Union(
                            scanResult.Acl.Aces
                                .Where(ace => !listAccessAnalyzerContext.AccountCache.IsUnresolved(resource.ReadTime, ace.AccountReference, false) && IsDenyListGroupAce(ace) && !ace.IsInherited && analyzerConfiguration.BlackListAccountReferences != null && !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer))
                                .Select(ace => ace.AccountReference)
                                .ToArray()
                        ).ToList()
                    ))
                    .Distinct(AccountComparer)
                    .ToList();
            }

            if (memberOfAccounts.Length > 0)
            {
                // Flattens every reference of the list-group accounts, so that a child entry
                // pointing at one of these groups is not proposed as a member of it.
                var listGroupAccountReferences = memberOfAccounts.Aggregate(new List<AccountReferenceData>(), (references, account) =>
                {
                    references.AddRange(account.AccountReferences);
                    return references;
                }).ToArray();

                // Direct member ids of all list groups, with duplicates removed; accounts or
                // member lists that are null contribute nothing.
                var includedAccountIds = memberOfAccounts.Aggregate(new List<int>(), (ids, account) =>
                {
                    if(account?.DirectMemberIds != null)
                        ids.AddRange(account.DirectMemberIds);
                    return ids;
                }).Distinct().ToArray();

                // A child account gets an add-member hint only when it is not excluded, not in the
                // deny set, not itself a list group, and not already a direct member by id.
                foreach (AccountReferenceData nlgm in listGroupMembers)
                {
                    if (analyzerConfiguration.ExcludedAccountReferences != null
                        && analyzerConfiguration.ExcludedAccountReferences.Contains(nlgm, AccountComparer))
                        continue;
                    if (!blacklistGroupMembers.Any(acc => AccountComparer.Equals(acc, nlgm))
                        && !listGroupAccountReferences.Contains(nlgm, AccountComparer)
                        && !includedAccountIds.Contains(listAccessAnalyzerContext.AccountCache.GetAccountId(nlgm))) //hint to add the account to the list group if it is not yet a member of an existing list group
                    {
                        // The target URI is read from the first list-group account only, even when
                        // several exist; if that property is missing or empty, the hint is
                        // skipped.
                        var value = memberOfAccounts.First().Properties.GetValue(analyzerConfiguration.GroupUriPropertyName);
                        if (string.IsNullOrEmpty(value))
                            continue;

                        listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
                        {
                            SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
                            TechnologyId = 1,
                            SystemEntryPointId = resource.SystemEntryPointId,
                            ObjectUri = value,
                            Explanations = new LanguageStringData[] { 6209.ToLanguageString() },
                            HintId = 1003,
                            HintParameters = new Dictionary<string, object>() { { "AccountReference", nlgm } }
                        });
                    }
                }

		        // This is the reverse check. A direct member is unnecessary when no child account
		        // maps to its id, or when it matches an excluded account. For example, with
		        // members {5, 7} and child accounts mapping only to {5}, member 7 gets a removal
		        // hint.
		        foreach (int unnecessaryListGroupMemberId in includedAccountIds){
		            if (listGroupMembers.All(nlgm => listAccessAnalyzerContext.AccountCache.GetAccountId(nlgm) != unnecessaryListGroupMemberId)
                        || (analyzerConfiguration.ExcludedAccountReferences != null
                            && analyzerConfiguration.ExcludedAccountReferences.Any(ear => listAccessAnalyzerContext.AccountCache.GetAccountId(ear) == unnecessaryListGroupMemberId)))
		            {
                        var value = memberOfAccounts.First().Properties.GetValue(analyzerConfiguration.GroupUriPropertyName);
                        if (string.IsNullOrEmpty(value))
                            continue;

                        // The hint names the member by the first reference of the account looked
                        // up by id.
                        listAccessAnalyzerContext.Hints.Add(new AnalyzerHintData()
                        {
                            SourceAnalyzer = ListAccessObjectTreeDirectChildrenOnlyAnalyzer.Id,
                            TechnologyId = 1,
                            SystemEntryPointId = resource.SystemEntryPointId,
                            ObjectUri = value,
                            Explanations = new LanguageStringData[] { 6210.ToLanguageString() },
                            HintId = 1004,
                            HintParameters = new Dictionary<string, object>()
                            {
                                { "AccountReference", listAccessAnalyzerContext.AccountCache.GetAccountById(resource.ReadTime, unnecessaryListGroupMemberId, false).AccountReferences[0] }
                            }
                        });
                    }
                }
            }

			// A result is returned only when something was produced; callers receive null
			// otherwise.
			if (listAccessAnalyzerContext.Hints.Count > 0 || actions.Count > 0)
			{
				return new AnalyzerResultData()
				{
					Description = 6211.ToLanguageString(),
					Hints = listAccessAnalyzerContext.Hints.ToArray(),
					Actions = actions.ToArray()
				};
			}

			//no bottom up refactoring required
			return null;
		}

		protected override bool IsApplicable(ServiceManager serviceManager, ListAccessAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
		{
            // Only resources with TechnologyId 2 are analyzed; resource-level hints carry the same
            // id, while membership hints use TechnologyId 1 and the group's URI.
            return resource.TechnologyId == 2;
        }

		protected override int GetMinFolderLevel(ServiceManager serviceManager, ListAccessAnalyzerConfigurationData analyzerConfiguration)
		{
			return 0;
		}

		protected override int GetMaxFolderLevel(ServiceManager serviceManager, ListAccessAnalyzerConfigurationData analyzerConfiguration)
		{
			// The upper bound follows UntilLevel when allowed entries are configured, which
			// matches the depth check in AnalyzeBottomUpResource; otherwise it is unbounded.
			return analyzerConfiguration.AllowedListGroupEntries != null ? analyzerConfiguration.AllowedListGroupEntries.UntilLevel : int.MaxValue;
		}

		/// <summary>
		/// return number of explicit, not blacklisted entries of the direct children (-1 if it cannot be determined)
		/// </summary>
		/// <param name="childDirectScanResults">scan results</param>
		/// <param name="analyzerConfiguration"></param>
		/// <returns></returns>
		private int getChildrenExplicitCount(ResourceData[] childDirectScanResults, ListAccessAnalyzerConfigurationData analyzerConfiguration)
		{
			try
			{
				// Sums the non-inherited, non-blacklisted ACEs of each non-null child; for
				// example, children with 2 and 3 explicit entries, one of them blacklisted, give
				// 4. Any exception, such as from a null ACL, turns into -1.
				return childDirectScanResults.Where(scanResult => scanResult != null).Aggregate(0, (value, scanResult) => value + scanResult.Acl.Aces.Count(ace => !ace.IsInherited && !analyzerConfiguration.BlackListAccountReferences.Contains(ace.AccountReference, AccountComparer)));
			}
			catch
			{
				return -1;
			}
		}
		/// <summary>
		/// Appends each entry's account reference unless AccountComparer already finds it in the
		/// list; it mutates listGroupSids in place and keeps insertion order.
		/// </summary>
		private void findListGroup(List<AccessControlListEntryData> allowAccessControlListEntries, List<AccountReferenceData> listGroupSids)
		{
		    foreach(var ace in allowAccessControlListEntries){
		        if( !listGroupSids.Contains(ace.AccountReference, AccountComparer) ) {
                    listGroupSids.Add(ace.AccountReference);
                }
            }
		}
	}
}
