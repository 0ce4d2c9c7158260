/*
 * Flags ACLs of technology 2 in which one of three well-known accounts is granted rights both by a
 * purpose-1 ACE and by a purpose-0 ACE. checkAce decides each match, either directly by the ACE's
 * account id or through a related account carrying a matching SID. Each matching purpose-0 ACE
 * becomes a hint, or, when it is an explicit direct entry on a protected ACL, a result with an
 * action that removes it. All hints are gathered into one extra result. Access-right categories
 * are loaded once per instance, under a lock, to label rights in explanations.
 */
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.fileSystem.constants;
using welvanix.technologies.fileSystem.data.analyzer;
using System;
using System.Collections.Generic;
using System.Linq;
using static welvanix.core.framework.extensions.LanguageStringExtension;

namespace welvanix.technologies.fileSystem.analyzer
{
    public sealed class OpenShareAnalyzerService : AccountBasedAccessControlListAnalyzerService<OpenShareAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.fs.openShare";

        private readonly object access = new object();

        private AccessRightCategoryData[] accessRightCategories;
        /// <summary>
        /// ToDictionary throws if two categories share an Id, or, for nameCategories, a Name.
        /// </summary>
        private Dictionary<int, AccessRightCategoryData> idCategories;
        private Dictionary<string, AccessRightCategoryData> nameCategories;

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;

        public override bool RequireParentAcl => false;

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, OpenShareAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // Everything except technology-2 ACLs holding a purpose-1 ACE returns null before the
            // categories are loaded or any accounts are resolved.
            if (acl == null || acl.TechnologyId != 2 || acl.Aces == null || acl.Aces.Length == 0 || acl.Aces.All(ace => ace.Purpose != 1))
                return null;

            lock (access)
            {
                // The null check sits inside the lock, so only the first caller queries the
                // storage and later calls reuse the three fields.
                if (accessRightCategories == null)
                {
                    accessRightCategories = accessRightCategoryStorage.GetAccessRightCategories();
                    idCategories = accessRightCategories.ToDictionary(arc => arc.Id, arc => arc);
                    nameCategories = accessRightCategories.ToDictionary(arc => arc.Name, arc => arc);
                }
            }

            // This account map is keyed by ACE account reference and is shared by every checkAce
            // call and by the explanation labels below.
            var aclAccounts = GetAclAccounts(scanStartTime, acl);

            // These are the three accounts whose access is reported, and each carries the Regex
            // used to match account ids.
            var openAccountAccountReferences = new[] { WellKnownAccountReferences.WellKnownSids[3], WellKnownAccountReferences.WellKnownSids[25], WellKnownAccountReferences.WellKnownSids[40] };
            // This is the first gate: some purpose-1 ACE must grant at least one bit of mask
            // 983551 to one of the three accounts, or the ACL is not reported.
            if (acl.Aces.Where(ace => openAccountAccountReferences.Any(openAccountReference => checkAce(scanStartTime, ace, 1, 983551, openAccountReference, aclAccounts))).ToArray().Length == 0)
                return null;

            // The purpose-0 ACEs that pass the same test are the ones reported. If none pass, the
            // method returns null even though the purpose-1 gate passed.
            var ntfsAces = acl.Aces.Where(ace => openAccountAccountReferences.Any(openAccountAccountReference => checkAce(scanStartTime, ace, 0, 983551, openAccountAccountReference, aclAccounts))).ToArray();
            if (ntfsAces.Length == 0)
                return null;

            var analyzerResults = new List<AnalyzerResultData>();
            var analyzerHints = new List<AnalyzerHintData>();
            foreach (var ntfsAce in ntfsAces)
            {
                // account stays null when the reference is missing from the map. The label then
                // falls back from WellKnownName to Name and then to the raw AccountReference.
                aclAccounts.TryGetValue(ntfsAce.AccountReference, out var account);

                // The first matching branch wins. On an ACL whose IsProtected is false, every ACE
                // only gets a hint, whether it is inherited or not.
                if (acl.IsProtected == false)
                {
                    // The rights label is the category DisplayName when AccessRightCategoryId is a
                    // known id, and otherwise the localized raw Rights string.
                    analyzerHints.Add(new AnalyzerHintData
                    {
                        TechnologyId = 2,
                        SourceAnalyzer = Id,

                        HintId = 1102,
                        Explanations = new[]
                                       {
                                           6232.ToLanguageString(
                                                            (object)account?.WellKnownName ?? account?.Name ?? (object)ntfsAce.AccountReference,
                                                            idCategories?.ContainsKey(ntfsAce.AccessRightCategoryId) == true ? idCategories[ntfsAce.AccessRightCategoryId].DisplayName : ntfsAce.Rights.ToLanguageString())
                                       },
                        HintParameters = new Dictionary<string, object>
                                         {
                                             {"ACE", ntfsAce }
                                         }
                    });
                }
                else if (ntfsAce.IsInherited == true)
                {
                    // On a protected ACL, an inherited ACE is only reported as a hint, with
                    // explanation 6233, and is not removed.
                    analyzerHints.Add(new AnalyzerHintData
                    {
                        TechnologyId = 2,
                        SourceAnalyzer = Id,

                        HintId = 1102,
                        Explanations = new[]
                                       {
                                           6233.ToLanguageString(
                                                            (object)account?.WellKnownName ?? account?.Name ?? (object)ntfsAce.AccountReference,
                                                            idCategories?.ContainsKey(ntfsAce.AccessRightCategoryId) == true ? idCategories[ntfsAce.AccessRightCategoryId].DisplayName : ntfsAce.Rights.ToLanguageString())
                                       },
                        HintParameters = new Dictionary<string, object>
                                         {
                                             { "ACE", ntfsAce }
                                         }
                    });
                }
                else if (openAccountAccountReferences.Any(openAccountAccountReference => openAccountAccountReference.Regex.IsMatch(ntfsAce.AccountReference.Id)) == false)
                {
                    // This branch is reached for explicit ACEs on a protected ACL whose own id
                    // matches none of the three patterns. Such ACEs passed checkAce only through a
                    // related account, so they also stay hints.
                    analyzerHints.Add(new AnalyzerHintData
                    {
                        TechnologyId = 2,
                        SourceAnalyzer = Id,

                        HintId = 1102,
                        Explanations = new[]
                                       {
                                           6234.ToLanguageString(
                                                            (object)account?.WellKnownName ?? account?.Name ?? (object)ntfsAce.AccountReference,
                                                            idCategories?.ContainsKey(ntfsAce.AccessRightCategoryId) == true ? idCategories[ntfsAce.AccessRightCategoryId].DisplayName : ntfsAce.Rights.ToLanguageString())
                                       },
                        HintParameters = new Dictionary<string, object>
                                         {
                                             { "ACE", ntfsAce }
                                         }
                    });
                }
                else
                {
                    // Only an explicit ACE on a protected ACL that names one of the three accounts
                    // directly gets its own result. That result carries an action removing exactly
                    // this ACE. Example: a non-inherited purpose-0 ACE for WellKnownSids[3] on a
                    // protected ACL lands here.
                    analyzerResults.Add(new AnalyzerResultData
                                        {
                                            Description = 6230.ToLanguageString(),
                                            Actions = new []
                                                      {
                                                          new ModifyActionData
                                                          {
                                                              ModifyActionId = Guid.NewGuid(),
                                                              TechnologyId = 2,
                                                              SourceAnalyzer = Id,

                                                              ActionId = 52,
                                                              Explanations = new []
                                                                             {
                                                                                 6235.ToLanguageString(
                                                                                                  (object)account?.WellKnownName ?? account?.Name ?? (object)ntfsAce.AccountReference,
                                                                                                  idCategories?.ContainsKey(ntfsAce.AccessRightCategoryId) == true ? idCategories[ntfsAce.AccessRightCategoryId].DisplayName : ntfsAce.Rights.ToLanguageString())
                                                                             },

                                                              ActionParameters = new []
                                                                                 {
                                                                                     new ModifyActionParameterData
                                                                                     {
                                                                                         Name = "AclRemoveAces",
                                                                                         Value = new [] {ntfsAce}
                                                                                     }
                                                                                 }
                                                          }
                                                      }
                                        });
                }
            }

            // Hints from every ACE are merged into a single trailing result instead of one result
            // per hint.
            if (analyzerHints.Count > 0)
            {
                analyzerResults.Add(new AnalyzerResultData
                                    {
                                        Description = 6230.ToLanguageString(),
                                        Hints = analyzerHints.ToArray()
                                    });
            }

            return analyzerResults.Count > 0 ? analyzerResults.ToArray() : null;
        }

        /// <summary>
        /// Tests one ACE against one well-known account. The purpose must equal acePurpose, the
        /// rights must overlap minimumRights, and the account must match directly or through a
        /// related account.
        /// </summary>
        private bool checkAce(DateTime scanStartTime, AccessControlListEntryData ace, int acePurpose, int minimumRights, WellKnownSidData wellKnown, Dictionary<AccountReferenceData, AccountData> aclAccounts)
        {
            if (ace.Purpose != acePurpose)
                return false;

            // Rights is parsed as Int32, so non-numeric text or a value above Int32.MaxValue
            // rejects the ACE. One shared bit is enough to pass, and rights "0" always fails.
            if (Int32.TryParse(ace.Rights, out var rights) == false || (rights & minimumRights) == 0)
                return false;

            if (wellKnown.Regex.IsMatch(ace.AccountReference.Id))
                return true;

            // An account missing from the map cannot be checked for related accounts, so the ACE
            // fails.
            if (aclAccounts.TryGetValue(ace.AccountReference, out var account) == false)
                return false;

            // Loads the accounts listed in MemberRelations through accountCache and succeeds if
            // any of them has a SID-type reference matching the pattern.
            return accountCache.GetAccountsById(scanStartTime, account.MemberRelations.Select(mr => mr.RelatedAccountId).ToArray(), false).Any(memberAccount => memberAccount.AccountReferences.Any(memberAccountReference => memberAccountReference.Type == AccountReferenceTypes.SidType && wellKnown.Regex.IsMatch(memberAccountReference.Id)));
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, OpenShareAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // Results apply to resources of this object type only, with no configuration flag and
            // no name filter.
            return resource.ObjectType == 1073741840;
        }
    }
}
