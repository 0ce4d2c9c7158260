/*
 * Finds access control entries that give rights directly to a directory user and proposes
 * replacing each one with another entry in the same ACL that covers it, either for the same
 * account or for a group the user belongs to. Only ACLs whose TechnologyId is 2 are examined. The
 * technology's access right connector assigns categories to entries and decides whether one entry
 * encloses another. Category data is loaded once per instance under a lock and then shared by all
 * later calls. Entries with no covering entry become hints instead of actions. Actions and hints
 * come back together in one result, or the method returns null when both lists are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.constants.io;
using welvanix.technologies.core.constants;

namespace welvanix.technologies.core.analyzers.acl
{
    public sealed class DirectUserAccessRightAnalyzerService : AccountBasedAccessControlListAnalyzerService<DirectUserAccessRightAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.all.directUserAccessRight";

        /// <summary>
        /// Guards the one-time loading of the three category fields below, so concurrent calls load
        /// them only once; after loading, the fields are only read.
        /// </summary>
        private readonly object access = new object();
        /// <summary>
        /// Categories cached from the category storage on first use. idCategories maps Id to
        /// category for display names, and nameCategories maps Name to category and is passed to
        /// the connector. ToDictionary throws if two categories share an Id or a Name.
        /// </summary>
        private AccessRightCategoryData[] accessRightCategories;
        private Dictionary<int, AccessRightCategoryData> idCategories;
        private Dictionary<string, AccessRightCategoryData> nameCategories;

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 6;

        public override bool RequireParentAcl => false;

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, DirectUserAccessRightAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The return value of the base call is not used.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // Returns null for a missing ACL and for TechnologyId 3. Any technology other than 2
            // falls through with empty lists and also ends with null at the final count check.
            if (acl == null || acl.TechnologyId == 3)
            {
                return null;
            }

            List<ModifyActionData> modifyActions = new List<ModifyActionData>();
            List<AnalyzerHintData> hintActions = new List<AnalyzerHintData>();

            if (acl.TechnologyId == 2)
            {
                ITechnologyAccessRightConnector accessRightConnector = technologyConnectorRegistry.GetTechnologyConnector(acl.TechnologyId)?.AccessRightConnector;

                // With no entries, or no connector to categorize and compare them, there is
                // nothing to analyze.
                if (acl.Aces == null || acl.Aces.Length == 0 || accessRightConnector == null)
                {
                    return null;
                }

                lock (access)
                {
                    // The null check sits inside the lock, so only the first caller reads storage
                    // and later callers see all three fields already set.
                    if (accessRightCategories == null)
                    {
                        accessRightCategories = accessRightCategoryStorage.GetAccessRightCategories();
                        idCategories = accessRightCategories.ToDictionary(arc => arc.Id, arc => arc);
                        nameCategories = accessRightCategories.ToDictionary(arc => arc.Name, arc => arc);
                    }
                }

                // Resolved accounts keyed by account reference for this ACL's entries. Entries
                // whose reference is not in this map are skipped below.
                Dictionary<AccountReferenceData, AccountData> aclAccounts = GetAclAccounts(scanStartTime, acl);

                for (int i = 0; i < acl.Aces.Length; ++i)
                {
                    AccessControlListEntryData primaryAce = acl.Aces[i];

                    // Only explicit entries are candidates, and deny entries are dropped as well
                    // when the configuration says to ignore them. Secondary entries in the inner
                    // loop get no such filtering.
                    if (primaryAce.IsInherited ||
                        (primaryAce.AccessType == AccessControlListEntryTypes.DenyType && analyzerConfiguration.IgnoreDenyAccessRights))
                    {
                        continue;
                    }

                    // Only entries whose account resolves to a directory user qualify as
                    // candidates. Groups and unresolved accounts can only be the covering side.
                    if (!aclAccounts.TryGetValue(primaryAce.AccountReference, out AccountData userAccount) ||
                        userAccount.Type != ObjectTypes.DirectoryUser)
                    {
                        continue;
                    }

                    // The ?. combined with == true treats a null ignore list as empty.
                    if (analyzerConfiguration.IgnoredAccountReferences?.Contains(primaryAce.AccountReference, AccountReferenceComparer) == true)
                    {
                        continue;
                    }

                    AccessRightCategoryData category;
                    bool aceDirectlyAssigned = false;

                    // The computed category is written back onto the entry itself, so the ACL's
                    // entries keep it after this call. It also selects the display name used in
                    // the explanations.
                    primaryAce.AccessRightCategoryId = accessRightConnector.CalculateCategory(nameCategories, primaryAce);

                    // Compares the candidate with every other entry. The first entry that encloses
                    // it wins and the break ends the search, so each candidate yields at most one
                    // action.
                    for (int j = 0; j < acl.Aces.Length; ++j)
                    {
                        if (i == j)
                        {
                            continue;
                        }

                        AccountData groupAccount = null;
                        AccessControlListEntryData secondaryAce = acl.Aces[j];

                        // Each secondary entry is categorized again on every pass of the outer
                        // loop, before the connector compares it.
                        secondaryAce.AccessRightCategoryId = accessRightConnector.CalculateCategory(nameCategories, secondaryAce);

                        // Argument order matters: the secondary entry is passed first and the
                        // primary entry second.
                        if (accessRightConnector.IsAccessRightEnclosed(secondaryAce, primaryAce))
                        {
                            // A second entry for the same account qualifies directly and leaves
                            // groupAccount null. An entry for a different account must belong to a
                            // group whose member relations include the user's Id.
                            if (!AccountReferenceComparer.Equals(primaryAce.AccountReference, secondaryAce.AccountReference))
                            {
                                if (!aclAccounts.TryGetValue(secondaryAce.AccountReference, out groupAccount) ||
                                    groupAccount.Type != ObjectTypes.Group)
                                {
                                    continue;
                                }

                                if (!groupAccount.MemberRelations.Any(relation => relation.RelatedAccountId == userAccount.Id))
                                {
                                    continue;
                                }
                            }

                            // Proposes removing the primary entry while requiring the secondary
                            // entry to stay. The explanation text depends on whether the entry is
                            // an allow entry and on whether a group covers it. It uses the
                            // category display name when the category Id is known, and the raw
                            // rights text otherwise. Example: a user covered by a second entry of
                            // their own gets the two-argument text, while a user covered through a
                            // group gets a three-argument text that adds the group name.
                            modifyActions.Add(new ModifyActionData
                            {
                                ActionId = ModifyActionIds.ChangeObjectAcl,
                                SourceAnalyzer = AnalyzerId,
                                Explanations = groupAccount == null ? new[] { (primaryAce.AccessType == AccessControlListEntryTypes.AllowType ? 6053 : 6054).ToLanguageString(idCategories.TryGetValue(primaryAce.AccessRightCategoryId, out category) ? category.DisplayName : primaryAce.Rights.ToLanguageString(), userAccount.GetDisplayName(ServiceManager)) } : new[] { (primaryAce.AccessType == AccessControlListEntryTypes.AllowType ? 6055 : 6056).ToLanguageString(idCategories.TryGetValue(primaryAce.AccessRightCategoryId, out category) ? category.DisplayName : primaryAce.Rights.ToLanguageString(), userAccount.GetDisplayName(ServiceManager), groupAccount.GetDisplayName(ServiceManager)) },
                                ActionParameters = new[]
                                {
                                    new ModifyActionParameterData
                                    {
                                        Name = "AclRemoveAces",
                                        Value = new[] { primaryAce }
                                    },
                                    new ModifyActionParameterData
                                    {
                                        Name = "AclRequiredAces",
                                        Value = new[] { secondaryAce }
                                    }
                                }
                            });

                            // Marks the primary entry as covered so that no hint is added for it.
                            aceDirectlyAssigned = true;
                            break;
                        }
                    }

                    // No covering entry was found, so the direct assignment is only reported as a
                    // hint, which carries the entry itself under the key ACE.
                    if (!aceDirectlyAssigned)
                    {
                        hintActions.Add(new AnalyzerHintData
                        {
                            SourceAnalyzer = AnalyzerId,
                            TechnologyId = acl.TechnologyId,
                            Explanations = new[] { (primaryAce.AccessType == AccessControlListEntryTypes.AllowType ? 6057 : 6058).ToLanguageString(idCategories.TryGetValue(primaryAce.AccessRightCategoryId, out category) ? category.DisplayName : primaryAce.Rights.ToLanguageString(), userAccount.GetDisplayName(ServiceManager)) },
                            HintId = 5000,
                            HintParameters = new Dictionary<string, object>
                            {
                                { "ACE", primaryAce }
                            }
                        });
                    }
                }
            }

            // When both lists are empty, callers get null rather than an empty result.
            if (modifyActions.Count <= 0 &&
                hintActions.Count <= 0)
            {
                return null;
            }

            // All actions and hints for this ACL are packed into a single result.
            return new[]
            {
                new AnalyzerResultData
                {
                    Description = 107.ToLanguageString(),
                    Actions = modifyActions.ToArray(),
                    Hints = hintActions.ToArray()
                }
            };
        }

        /// <summary>
        /// Every result of this analyzer applies to any resource, whatever the configuration or the
        /// resource.
        /// </summary>
        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, DirectUserAccessRightAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            return true;
        }
    }
}
