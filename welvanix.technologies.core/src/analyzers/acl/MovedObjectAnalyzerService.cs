/*
 * Checks whether an ACL that is not protected from inheritance still matches its parent's
 * inheritable entries, and if not, proposes restoring inheritance from the parent. A guard first
 * limits the check to enabled configurations and to parent and child ACLs that both have entries
 * and share technology id 2. Two passes then compare the ACLs in opposite directions, and each
 * pass records at most one missing entry. If either pass finds a gap, the method returns one
 * result holding one modify action. That action carries the parent id, which
 * IsResultApplicableToResource later uses to match the result to resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.data.analyzer;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;

namespace welvanix.technologies.core.analyzers.acl
{
    public sealed class MovedObjectAnalyzerService : AccessControlListAnalyzerService<MovedObjectAnalyzerConfigurationData>
    {
        /// <summary>
        /// Also written into SourceAnalyzer on every action this analyzer produces.
        /// </summary>
        public const string Id = "welvanix.analyzer.all.movedObject";

        /// <summary>
        /// One comparer instance serves every account comparison in both passes, so accounts are
        /// matched the same way throughout.
        /// </summary>
        private readonly AccountReferenceEqualityComparer accountReferenceEqualityComparer = new AccountReferenceEqualityComparer();

        public override string AnalyzerId => Id;

        public override int AnalyzerOrder => 0;

        /// <summary>
        /// Asks for the parent ACL, yet AnalyzeAccessControlList still checks parentAcl for null
        /// before using it.
        /// </summary>
        public override bool RequireParentAcl => true;

        /// <summary>
        /// Returns a single-element result array when inheritance looks broken, otherwise null;
        /// existingAnalyzerResults and scanStartTime are not read here.
        /// </summary>
        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, MovedObjectAnalyzerConfigurationData analyzerConfiguration, int parentId,
            AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // Any failed condition, such as a disabled FindMovedFolder, an empty ACE array,
            // differing technology ids or a protected child ACL, skips both passes and falls
            // through to return null.
            if (analyzerConfiguration.FindMovedFolder && parentAcl != null && parentAcl.Aces != null && parentAcl.Aces.Length > 0 &&
                acl != null && acl.Aces != null && acl.Aces.Length > 0 &&
                (parentAcl.TechnologyId == acl.TechnologyId) && (acl.TechnologyId == 2) && (acl.IsProtected == false))
            {
                // Holds child entries flagged by the first pass; the second list holds parent
                // entries flagged by the second pass.
                List<AccessControlListEntryData> missingInheritedAccessEntries = new List<AccessControlListEntryData>();
                List<AccessControlListEntryData> missingContainerOrObjectInherits = new List<AccessControlListEntryData>();
                
                // First pass: each child ACE looks for a parent ACE that could have produced it.
                bool inheritedContainerOrObjectRightMissing = false;
                foreach (var acChildEntry in acl.Aces)
                {
                    bool inheritedRightExists = false;
                    foreach (var acParentEntry in parentAcl.Aces)
                    {
                        // A match needs equal Rights ignoring case, a parent entry that is
                        // container- or object-inheritable, the same access type and an equal
                        // account; masks are not compared here.
                        if (acChildEntry.Rights.Equals(acParentEntry.Rights, StringComparison.OrdinalIgnoreCase) &&
                            (acParentEntry.IsContainerInherit || acParentEntry.IsObjectInherit) &&
                            (acChildEntry.AccessType == acParentEntry.AccessType) && accountReferenceEqualityComparer.Equals(acChildEntry.AccountReference, acParentEntry.AccountReference))
                        {
                            inheritedRightExists = true;
                            break;
                        }
                    }
                    // Only a child entry that is both inherited and inheritable can be flagged, so
                    // explicit or non-inheritable child entries never count as missing.
                    if (acChildEntry.IsInherited && (acChildEntry.IsContainerInherit || acChildEntry.IsObjectInherit) && (inheritedRightExists == false))
                    {
                        inheritedContainerOrObjectRightMissing = true;
                        missingInheritedAccessEntries.Add(acChildEntry);
                        // Stops at the first flagged child entry, so missingInheritedAccessEntries
                        // holds at most one element.
                        break;
                    }
                }

                // Second pass: each parent ACE looks for a child entry that shows it was
                // inherited.
                bool significantRightsMissing = false;

                foreach (var acParentEntry in parentAcl.Aces)
                {
                    bool inheritedRightExists = false;
                    foreach (var childEntry in acl.Aces)
                    {
                        // Exact match: an inherited, inheritable child entry with the same Rights
                        // text, access type and account.
                        if (childEntry.IsInherited && childEntry.Rights.Equals(acParentEntry.Rights, StringComparison.OrdinalIgnoreCase) &&
                            (childEntry.IsContainerInherit || childEntry.IsObjectInherit))
                        {
                            if ((childEntry.AccessType == acParentEntry.AccessType) && accountReferenceEqualityComparer.Equals(childEntry.AccountReference, acParentEntry.AccountReference))
                            {
                                inheritedRightExists = true;
                                break;
                            }
                        }

                        // Fallback when the Rights text differs: same account, access type and
                        // inheritance flags, with the mask tested below.
                        if (childEntry.IsInherited && accountReferenceEqualityComparer.Equals(childEntry.AccountReference, acParentEntry.AccountReference) &&
                            (childEntry.IsContainerInherit || childEntry.IsObjectInherit) && (childEntry.AccessType == acParentEntry.AccessType))
                        {
                            // The child mask must contain every parent bit; parent 1 and child 3
                            // give 3 & 1 = 1, which equals the parent value, so it matches, while
                            // parent 3 and child 1 give 1, so it does not.
                            if ((Convert.ToInt64(childEntry.AccessMask) & Convert.ToInt64(acParentEntry.AccessMask)) == Convert.ToInt64(acParentEntry.AccessMask))
                            {
                                LogDebug("MovedObjectAnalyzer", $"{childEntry.AccountReference.Id}: child permission: {childEntry.AccessMask} = {Convert.ToInt64(childEntry.AccessMask)} included from the parent permission: {acParentEntry.AccessMask} = {Convert.ToInt64(acParentEntry.AccessMask)}");
                                inheritedRightExists = true;
                                break;
                            }
                            // A failed mask test only logs and keeps scanning the remaining child
                            // entries.
                            LogTrace("MovedObjectAnalyzer", $"New Right less then the inherited one: Account: {childEntry.AccountReference.Id} child permission: {childEntry.AccessMask} = {Convert.ToInt64(childEntry.AccessMask)} not included in parent permission: {acParentEntry.AccessMask} = {Convert.ToInt64(acParentEntry.AccessMask)}");
                        }
                    }

                    // Non-inheritable parent entries are never flagged, since children are not
                    // expected to carry them; the break keeps at most one flagged parent entry.
                    if ((acParentEntry.IsContainerInherit || acParentEntry.IsObjectInherit) && (inheritedRightExists == false))
                    {
                        significantRightsMissing = true;
                        missingContainerOrObjectInherits.Add(acParentEntry);
                        break;
                    }
                }

                if (inheritedContainerOrObjectRightMissing || significantRightsMissing)
                {
                    LanguageStringData missingSignificantRightsExplanation;
                    // Picks one of three explanation texts, depending on whether the first pass,
                    // the second pass or both found a gap.
                    if (inheritedContainerOrObjectRightMissing && significantRightsMissing)
                    {
                        missingSignificantRightsExplanation = 6065.ToLanguageString();
                    }
                    else if (inheritedContainerOrObjectRightMissing)
                    {
                        missingSignificantRightsExplanation = 6063.ToLanguageString();
                    }
                    else
                    {
                        missingSignificantRightsExplanation = 6064.ToLanguageString();
                    }

                    // The second explanation is the pass-specific one chosen above; the first is
                    // the same for every finding.
                    return new AnalyzerResultData[]
                    {
                        new AnalyzerResultData()
                        {
                            Description = 6030.ToLanguageString(),
                            Actions =
                            [
                                new ModifyActionData()
                                {
                                    ActionId = 53,
                                    SourceAnalyzer = Id,
                                    Explanations =
                                    [
                                        6062.ToLanguageString(),
                                        missingSignificantRightsExplanation
                                    ],
                                    ActionParameters =
                                    [
                                            new ModifyActionParameterData()
                                            {
                                                // The first AclRequiredAces parameter holds the
                                                // child-side entries and the second holds the
                                                // parent-side ones, and either array is empty when
                                                // only one pass flagged; the parent id stored last
                                                // is what IsResultApplicableToResource matches
                                                // against.
                                                Name = "AclSetProtectionOnly",
                                                Value = false
                                            },
                                            new ModifyActionParameterData()
                                            {
                                                Name = "AclSetInheritanceFromParent",
                                                Value = true
                                            },
                                            new ModifyActionParameterData()
                                            {
                                                Name = "AclPushInheritanceToChildren",
                                                Value = false
                                            },
                                            new ModifyActionParameterData()
                                            {
                                                Name = "AclRequiredAces",
                                                Value = missingInheritedAccessEntries.ToArray()
                                            },
                                            new ModifyActionParameterData()
                                            {
                                                Name = "AclRequiredAces",
                                                Value = missingContainerOrObjectInherits.ToArray()
                                            },
                                            new ModifyActionParameterData()
                                            {
                                                Name = "ApplyResultFilterParentId",
                                                Value = parentId
                                            }
                                    ]
                                }
                            ]
                        }
                    };
                }
            }
            // Reached when the guard fails or when neither pass found a missing entry.
            return null;
        }

        /// <summary>
        /// Applies a result only to resources whose parent is the one that produced it.
        /// </summary>
        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, MovedObjectAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // True when any action has an ApplyResultFilterParentId parameter that reads as an int
            // equal to the resource's ParentResourceId; a result with no actions applies to
            // nothing.
            return analyzerResult.Actions.Any(action => (action.ActionParameters.TryGetValue("ApplyResultFilterParentId", out int analyzerResultParentId) && (resource.ParentResourceId == analyzerResultParentId)));
        }
    }
}
