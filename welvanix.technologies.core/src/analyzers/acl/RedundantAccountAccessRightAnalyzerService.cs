/*
 * Looks at one ACL, and only when its TechnologyId is 2. It pairs each explicit, resolvable,
 * non-ignored entry with every other entry and asks the technology's access-right connector
 * whether the other entry encloses it. Each accepted pair becomes a modify action that lists the
 * entry to drop under AclRemoveAces and its cover under AclRequiredAces. The action's explanation
 * depends on whether the cover came through a group and whether the entry is an allow entry.
 * Access-right categories are loaded once, shared across calls under a lock and used only to word
 * the explanations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.constants.io;

namespace welvanix.technologies.core.analyzers.acl
{
    /// <summary>
    /// Proposes removing an explicit ACE when another ACE in the same ACL already grants it, either
    /// to the same account or to a group the account directly belongs to.
    /// </summary>
    public sealed class RedundantAccountAccessRightAnalyzerService : AccountBasedAccessControlListAnalyzerService<RedundantAccountAccessRightAnalyzerConfigurationData>
    {
        /// <summary>
        /// Written into SourceAnalyzer of every action this class creates.
        /// </summary>
        public const string Id = "welvanix.analyzer.all.redundantAccountAccessRight";

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 6;

        /// <summary>
        /// The analysis reads acl alone, so no parent ACL has to be supplied.
        /// </summary>
        public override bool RequireParentAcl => false;

        /// <summary>
        /// Guards the three category fields below, which are filled together on first use.
        /// </summary>
        private readonly object access = new object();
        private AccessRightCategoryData[] accessRightCategories;
        /// <summary>
        /// Keyed by category Id; the id returned by CalculateCategory is looked up here to get the
        /// display name.
        /// </summary>
        private Dictionary<int, AccessRightCategoryData> idCategories;
        /// <summary>
        /// Keyed by category Name and handed to CalculateCategory.
        /// </summary>
        private Dictionary<string, AccessRightCategoryData> nameCategories;

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, RedundantAccountAccessRightAnalyzerConfigurationData analyzerConfiguration, int parentId,
            AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The base runs first, even for a null acl; its return value is ignored, so only this
            // method's actions are reported.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            if (acl == null)
            {
                // A null acl yields null, not an empty array.
                return null;
            }

            List<ModifyActionData> actions = new List<ModifyActionData>();

            // For any other technology the action list stays empty, so the method ends by
            // returning null.
            if (acl.TechnologyId == 2)
            {
                ITechnologyConnector technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(acl.TechnologyId);
                ITechnologyAccessRightConnector technologyAccessRightConnector = technologyConnector?.AccessRightConnector;

                // Returns null when there is nothing to compare or no connector to judge
                // enclosure.
                if ((acl.Aces == null) || (acl.Aces.Length == 0) ||
                    (technologyAccessRightConnector == null))
                {
                    return null;
                }

                // The categories are loaded lazily once and shared between concurrent analyses, so
                // both lookup maps are built under the lock. Duplicate ids or names make
                // ToDictionary throw.
                lock (access)
                {
                    // After the first load the arrays are reused by later calls; the storage is
                    // not read again.
                    if (accessRightCategories == null)
                    {
                        accessRightCategories = accessRightCategoryStorage.GetAccessRightCategories();

                        idCategories = accessRightCategories.ToDictionary(arc => arc.Id, arc => arc);
                        nameCategories = accessRightCategories.ToDictionary(arc => arc.Name, arc => arc);
                    }
                }

                // Maps account references to resolved accounts; an ACE whose reference is missing
                // here is never a candidate and cannot serve as a group cover.
                Dictionary<AccountReferenceData, AccountData> aclAccounts = GetAclAccounts(scanStartTime, acl);
                // ACEs already scheduled for removal cannot serve as the covering entry, so two
                // mutually enclosing ACEs do not both get removed.
                HashSet<AccessControlListEntryData> eliminatedAces = new HashSet<AccessControlListEntryData>(new AccessControlListEntryEqualityComparer());

                // Example: A grants read to user U and B grants full access to group G, which
                // lists U directly. If the connector says B encloses A, A is removed with B as the
                // cover. When B's turn comes, A is already eliminated, so B stays.
                for (int i = 0; i < acl.Aces.Length; i++)
                {
                    AccountData aceAccount;
                    AccessControlListEntryData ace1 = acl.Aces[i];

                    // Only explicit ACEs whose account resolves and is not ignored are removal
                    // candidates; inherited ones cannot be removed here.
                    if (!ace1.IsInherited && aclAccounts.TryGetValue(ace1.AccountReference, out aceAccount) &&
                        !(analyzerConfiguration.IgnoredAccountReferences?.Contains(ace1.AccountReference, AccountReferenceComparer) ?? false))
                    {
                        // The inner loop scans every other entry, including inherited ones, so an
                        // inherited ACE can be the cover for an explicit one.
                        for (int j = 0; j < acl.Aces.Length; j++)
                        {
                            AccessControlListEntryData ace2 = acl.Aces[j];

                            // Excludes the candidate itself as its own cover.
                            if ((i != j) && !eliminatedAces.Contains(ace2))
                            {
                                AccountData memberOfAccount = null;

                                // The connector decides whether ace2 encloses ace1.
                                if (technologyAccessRightConnector.IsAccessRightEnclosed(ace2, ace1))
                                {
                                    // For the same account no group check applies, and
                                    // memberOfAccount stays null; that null later selects the
                                    // direct-cover explanation.
                                    if (!AccountReferenceComparer.Equals(ace1.AccountReference, ace2.AccountReference))
                                    {
                                        // For a different account, ace2 counts only when it
                                        // belongs to a group that lists ace1's account as a direct
                                        // member; nested membership is not followed.
                                        if (!aclAccounts.TryGetValue(ace2.AccountReference, out memberOfAccount) ||
                                            (memberOfAccount.Type != ObjectTypes.Group) ||
                                            !memberOfAccount.MemberRelations.Any(relation => relation.RelatedAccountId == aceAccount.Id))
                                        {
                                            // Tries the next entry; ace1 may still find a valid
                                            // cover later in the loop.
                                            continue;
                                        }
                                    }

                                    // Recorded before the action is built, so later iterations
                                    // cannot use ace1 as a cover.
                                    eliminatedAces.Add(ace1);
                                    // One action per redundant ACE. The four explanation texts
                                    // differ by direct or group cover and by allow or other access
                                    // type. Each shows the category display name when
                                    // CalculateCategory's id exists in idCategories, otherwise the
                                    // raw Rights text, followed by the account name and, for a
                                    // group cover, the group name.
                                    actions.Add(new ModifyActionData()
                                    {
                                        ActionId = 52,
                                        SourceAnalyzer = Id,
                                        Explanations = new LanguageStringData[]
                                        {
                                            memberOfAccount == null ?
                                                (ace1.AccessType == AccessControlListEntryTypes.AllowType ? 6070.ToLanguageString(idCategories.TryGetValue(technologyAccessRightConnector.CalculateCategory(nameCategories, ace1), out AccessRightCategoryData accessRightCategory) ? accessRightCategory.DisplayName : ace1.Rights.ToLanguageString(), aceAccount.GetDisplayName(ServiceManager)) :
                                                6071.ToLanguageString(idCategories.TryGetValue(technologyAccessRightConnector.CalculateCategory(nameCategories, ace1), out accessRightCategory) ? accessRightCategory.DisplayName : ace1.Rights.ToLanguageString(), aceAccount.GetDisplayName(ServiceManager))) :
                                                (ace1.AccessType == AccessControlListEntryTypes.AllowType ? 6072.ToLanguageString(idCategories.TryGetValue(technologyAccessRightConnector.CalculateCategory(nameCategories, ace1), out accessRightCategory) ? accessRightCategory.DisplayName : ace1.Rights.ToLanguageString(), aceAccount.GetDisplayName(ServiceManager), memberOfAccount.GetDisplayName(ServiceManager)) :
                                                6073.ToLanguageString(idCategories.TryGetValue(technologyAccessRightConnector.CalculateCategory(nameCategories, ace1), out accessRightCategory) ? accessRightCategory.DisplayName : ace1.Rights.ToLanguageString(), aceAccount.GetDisplayName(ServiceManager), memberOfAccount.GetDisplayName(ServiceManager)))
                                        },
                                        ActionParameters =
                                        [
                                            new()
                                            {
                                                // Only ace1 is removed; ace2 is listed separately as
                                                // the entry the removal relies on.
                                                Name = "AclRemoveAces",
                                                Value = new AccessControlListEntryData[]
                                                {
                                                    ace1
                                                }
                                            },
                                            new()
                                            {
                                                Name = "AclRequiredAces",
                                                Value = new AccessControlListEntryData[]
                                                {
                                                    ace2
                                                }
                                            }
                                        ]
                                    });

                                    // One covering ACE is enough for each candidate.
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            // All actions for this ACL are bundled into one result with a shared description; with
            // no actions the result is null.
            return actions.Count > 0 ? new AnalyzerResultData[]
            {
                new()
                {
                    Description = 107.ToLanguageString(),
                    Actions = actions.ToArray(),
                    Hints = Array.Empty<AnalyzerHintData>()
                }
            } : null;
        }

        /// <summary>
        /// Results apply to every resource.
        /// </summary>
        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, RedundantAccountAccessRightAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            return true;
        }
    }
}
