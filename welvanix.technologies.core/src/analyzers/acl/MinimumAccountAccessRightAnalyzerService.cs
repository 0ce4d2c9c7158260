/*
 * Checks that each account configured as a minimum for the ACL's technology holds at least the
 * configured rights, and proposes an ACL change that adds the required entry when it does not.
 * Only ACLs with TechnologyId 2 that have configured minimum entries are examined.
 * analyzeMinimumAce handles each minimum entry on its own: it first looks for direct coverage or,
 * when enabled, coverage through groups, and builds the change only if none is found. The
 * resulting actions are returned in one result. Results apply only to top-level resources, to
 * resources with protected ACLs and, for technology 2, to certain non-file children of files,
 * whose parents are read from the resource storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.constants;

namespace welvanix.technologies.core.analyzers.acl
{
    public sealed class MinimumAccountAccessRightAnalyzerService : AccountBasedAccessControlListAnalyzerService<MinimumAccountAccessRightAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.all.minimumAccountAccessRight";

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 6;

        public override bool RequireParentAcl => false;

        /// <summary>
        /// Injected at startup and used only to read a parent resource in
        /// IsResultApplicableToResource.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IResourceStorage resourceStorage;

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, MinimumAccountAccessRightAnalyzerConfigurationData analyzerConfiguration, int parentId, AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The return value of the base call is not used.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // Stops unless the ACL has entries, the configuration lists minimum entries for this
            // TechnologyId, and that Id is 2. Because TryGetValue runs before the Id test,
            // minimumAces is always assigned once execution gets past this check.
            if (acl == null || acl.Aces == null || acl.Aces.Length == 0 ||
                analyzerConfiguration.TechnologyMinimumAces == null ||
                !analyzerConfiguration.TechnologyMinimumAces.TryGetValue(acl.TechnologyId, out AccessControlListEntryData[] minimumAces) ||
                acl.TechnologyId != 2)
            {
                return null;
            }

            ITechnologyAccessRightConnector accessRightConnector = technologyConnectorRegistry.GetTechnologyConnector(acl.TechnologyId)?.AccessRightConnector;

            if (accessRightConnector == null)
            {
                return null;
            }

            List<ModifyActionData> modifyActions = new List<ModifyActionData>();

            // Each minimum entry yields at most one action. A null result means the minimum is
            // already satisfied or its account cannot be resolved.
            foreach (AccessControlListEntryData minimumAce in minimumAces)
            {
                ModifyActionData modifyAction = analyzeMinimumAce(accessRightConnector, scanStartTime, acl, minimumAce, analyzerConfiguration.IncludeIndirectAccessRights);

                if (modifyAction != null)
                {
                    modifyActions.Add(modifyAction);
                }
            }

            // If no minimum is missing, the method returns null rather than an empty result.
            if (modifyActions.Count <= 0)
            {
                return null;
            }

            return new[]
            {
                new AnalyzerResultData
                {
                    Description = 6040.ToLanguageString(),
                    Actions = modifyActions.ToArray(),
                    Hints = Array.Empty<AnalyzerHintData>()
                }
            };
        }

        private ModifyActionData analyzeMinimumAce(ITechnologyAccessRightConnector accessRightConnector, DateTime scanStartTime, AccessControlListData acl, AccessControlListEntryData minimumAce, bool includeIndirectAccessRights)
        {
            // An account that cannot be resolved for the scan time is skipped without an action.
            AccountData minimumAccount = accountCache.GetAccountByReference(scanStartTime, minimumAce.AccountReference, false);

            if (minimumAccount == null)
            {
                return null;
            }

            if (accessRightConnector == null)
            {
                return null;
            }

            // Shortcut: an entry for the same account that the connector reports as enclosing the
            // minimum already satisfies it, whether or not that entry is inherited.
            if (acl.Aces.Any(ace => AccountReferenceComparer.Equals(ace.AccountReference, minimumAce.AccountReference) && accessRightConnector.IsAccessRightEnclosed(ace, minimumAce)))
            {
                return null;
            }

            Dictionary<AccountReferenceData, AccountData> aclAccounts = GetAclAccounts(scanStartTime, acl);
            List<AccessControlListEntryData> modifiedAces = new List<AccessControlListEntryData>();
            List<ModifyActionParameterData> actionParameters = new List<ModifyActionParameterData>();
            // Rights is stored as text and must parse as an int. int.Parse throws on anything
            // else, here and for each entry parsed below.
            int minimumAceRights = int.Parse(minimumAce.Rights);

            if (acl.TechnologyId == 2)
            {
                // Maps each single right bit to the OR of the simplified hierarchy flags of every
                // matching entry that grants that bit. This lets coverage be assembled from
                // several entries.
                Dictionary<int, int> indirectRights = new Dictionary<int, int>();

                foreach (AccessControlListEntryData ace in acl.Aces)
                {
                    // Entries for other accounts count only when indirect rights are enabled and
                    // the account is a group that lists the minimum account as a member.
                    if (!AccountReferenceComparer.Equals(ace.AccountReference, minimumAce.AccountReference))
                    {
                        if (!includeIndirectAccessRights || !aclAccounts.TryGetValue(ace.AccountReference, out AccountData account) || account.Type != ObjectTypes.Group)
                        {
                            continue;
                        }

                        if (!account.MemberRelations.Any(relation => relation.RelatedAccountId == minimumAccount.Id))
                        {
                            continue;
                        }
                    }

                    // Purpose and access type must match exactly, so an entry of one access type
                    // never counts toward a minimum of another.
                    if (ace.Purpose != minimumAce.Purpose ||
                        ace.AccessType != minimumAce.AccessType)
                    {
                        continue;
                    }

                    int aceRights = int.Parse(ace.Rights);
                    int aceHierarchyFlags = ace.HierarchyFlags.ToSimpleHierarchyFlags();

                    // Walks all 32 bits. Shifting 1 left reaches int.MinValue at bit 31, and one
                    // more shift gives 0, which ends the loop.
                    for (int i = 1; i != 0; i = i << 1)
                    {
                        if ((aceRights & i) == i)
                        {
                            if (indirectRights.TryGetValue(i, out int hierarchyFlags))
                            {
                                indirectRights[i] = hierarchyFlags | aceHierarchyFlags;
                            }
                            else
                            {
                                indirectRights[i] = aceHierarchyFlags;
                            }
                        }
                    }
                }

                // A bit counts as effective only when the flags collected for it contain every
                // simplified hierarchy flag of the minimum. Example: minimum flags 3 and rights 5,
                // with flags 3 collected for bit 1 and flags 1 for bit 4. Only bit 1 qualifies, so
                // effectiveRights is 1; since 1 & 5 is not 5, the method continues.
                int effectiveRights = 0;

                foreach (KeyValuePair<int, int> indirectRight in indirectRights)
                {
                    if ((indirectRight.Value & minimumAce.HierarchyFlags.ToSimpleHierarchyFlags()) != minimumAce.HierarchyFlags.ToSimpleHierarchyFlags())
                    {
                        continue;
                    }

                    effectiveRights |= indirectRight.Key;
                }

                // When every minimum bit is covered with the required hierarchy, no change is
                // needed.
                if ((effectiveRights & minimumAceRights) == minimumAceRights)
                {
                    return null;
                }
            }

            // Second pass. A group entry that encloses the minimum for one of its members ends the
            // search, and this check runs before the inheritance filter, so inherited group
            // entries count too. Otherwise the pass collects the minimum account's own narrower
            // explicit entries so that they are replaced rather than left beside the new entry.
            foreach (AccessControlListEntryData ace in acl.Aces)
            {
                if (includeIndirectAccessRights && aclAccounts.TryGetValue(ace.AccountReference, out AccountData account) && account.Type == ObjectTypes.Group)
                {
                    if (account.MemberRelations.Any(relation => relation.RelatedAccountId == minimumAccount.Id) && accessRightConnector.IsAccessRightEnclosed(ace, minimumAce))
                    {
                        return null;
                    }
                }

                if (ace.IsInherited)
                {
                    continue;
                }

                if (!AccountReferenceComparer.Equals(minimumAce.AccountReference, ace.AccountReference))
                {
                    continue;
                }

                // Subset test: the entry's rights ANDed with the minimum must equal the entry's
                // rights. Example: with minimum 7, entry 5 gives 5 and is collected, while entry 9
                // gives 1 and is skipped.
                if ((int.Parse(ace.Rights) & minimumAceRights) != int.Parse(ace.Rights))
                {
                    continue;
                }

                // The same subset test on simplified hierarchy flags, so an entry that reaches
                // further in the hierarchy than the minimum is left in place.
                if ((ace.HierarchyFlags.ToSimpleHierarchyFlags() & minimumAce.HierarchyFlags.ToSimpleHierarchyFlags()) != ace.HierarchyFlags.ToSimpleHierarchyFlags())
                {
                    continue;
                }

                if (ace.Purpose != minimumAce.Purpose ||
                    ace.AccessType != minimumAce.AccessType)
                {
                    continue;
                }

                modifiedAces.Add(ace);
            }

            // Removal is proposed only when narrower entries of the account's own were found,
            // while the add is always included.
            if (modifiedAces.Count > 0)
            {
                actionParameters.Add(new ModifyActionParameterData
                {
                    Name = "AclRemoveAces",
                    Value = modifiedAces.ToArray()
                });
            }

            // The new entry is explicit and copies each of the listed fields from the minimum
            // entry.
            AccessControlListEntryData newAce = new AccessControlListEntryData
            {
                IsInherited = false,
                AccountReference = minimumAce.AccountReference,
                Rights = minimumAce.Rights,
                AccessMask = minimumAce.AccessMask,
                AccessType = minimumAce.AccessType,
                HierarchyFlags = minimumAce.HierarchyFlags,
                Purpose = minimumAce.Purpose,
                ExtendedProperties = minimumAce.ExtendedProperties
            };

            actionParameters.Add(new ModifyActionParameterData
            {
                Name = "AclAddAces",
                Value = new[]
                {
                    newAce
                }
            });

            // The explanation names the account by Name, or by WellKnownName when Name is null.
            return new ModifyActionData
            {
                ActionId = ModifyActionIds.ChangeObjectAcl,
                SourceAnalyzer = AnalyzerId,
                Explanations = new[] { 6042.ToLanguageString(minimumAccount.Name ?? (object)minimumAccount.WellKnownName) },
                ActionParameters = actionParameters.ToArray()
            };
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, MinimumAccountAccessRightAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // A result applies to resources that have no parent or a protected ACL. For technology
            // 2, a non-file object at depth 2 or 3 whose parent is a file is also accepted.
            bool result = resource.ParentResourceId == 0 || resource.Acl?.IsProtected == true;

            if (!result && resource.TechnologyId == 2)
            {
                if (!ObjectTypes.IsTypeOf(resource.ObjectType, ObjectTypes.File))
                {
                    if (resource.Depth == 2 || resource.Depth == 3)
                    {
                        // Reads the parent by scan Id and parent Id. If no parent is found, the
                        // result stays false.
                        ResourceData parentResource = resourceStorage.ReadResources(resource.ScanId, new[] { resource.ParentResourceId }).FirstOrDefault();

                        if (parentResource != null && ObjectTypes.IsTypeOf(parentResource.ObjectType, ObjectTypes.File))
                        {
                            result = true;
                        }
                    }
                }
            }

            return result;
        }
    }
}
