/*
 * Checks whether an item's owner is one of the configured allowed owners and, if it is not,
 * proposes one modify action (id 52) that sets the owner to the first allowed account. The action
 * leaves the owners of children and documents unchanged. It is suppressed when any earlier result
 * already holds an owner-change action, so at most one owner change is proposed per item. For
 * read-only objects, HandleReadOnlyObject turns this analyzer's actions into hints and removes the
 * actions. IsResultApplicableToResource accepts every result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.analyzers.acl
{
    public sealed class OwnerAnalyzerService : AccountBasedAccessControlListAnalyzerService<OwnerAnalyzerConfigurationData>
    {
        public const string Id = "welvanix.analyzer.all.ownerAccountReference";

        /// <summary>
        /// Owners are matched against the allowed list with this comparer rather than with
        /// reference equality.
        /// </summary>
        private readonly AccountReferenceEqualityComparer comparer = new();

        public override string AnalyzerId => Id;
        public override int AnalyzerOrder { get; } = 5;

        /// <summary>
        /// The check reads only the item's own ACL, and parentAcl is never used, so no parent ACL
        /// is requested.
        /// </summary>
        public override bool RequireParentAcl => false;

        /// <summary>
        /// Überprüft, ob der Besitzer eines Items zu den erlaubten Besitzern gehört.
        /// Ist das nicht der Fall, wird eine Aktion zum Ändern des Besitzers erzeugt.
        /// </summary>
        protected override AnalyzerResultData[]? AnalyzeAccessControlList(
            DateTime scanStartTime, OwnerAnalyzerConfigurationData analyzerConfiguration,
            int parentId, AccessControlListData? parentAcl,
            AccessControlListData? acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The base implementation runs first, but its return value is discarded, so the result
            // below depends only on the checks in this method.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl,
                existingAnalyzerResults);

            // All four conditions must hold. The owner must have an id, and the allowed list must
            // be non-empty, because a null or empty list turns the check off. No allowed entry may
            // match the owner, and no owner-change action may exist yet. Example: allowed [A, B]
            // and owner C lead to an action that changes C to A, while owner B produces nothing.
            if (acl?.OwnerAccountReference?.Id != null && analyzerConfiguration.AllowedOwnerAccountReferences is
                {
                    Length: > 0
                } &&
                !analyzerConfiguration.AllowedOwnerAccountReferences.Any(allowedCreatorOwnerAccountReference =>
                    comparer.Equals(allowedCreatorOwnerAccountReference, acl.OwnerAccountReference)) &&
                !ownerChangeActionExists(existingAnalyzerResults))
            {
                // The new owner is always the first allowed entry, even when the list has several.
                // The AclChangeOwner value is laid out as [current owner, new owner], and
                // HandleReadOnlyObject reads it back by index 0 and 1.
                return new[]
                {
                    new AnalyzerResultData
                    {
                        Description = 104.ToLanguageString(),
                        Actions = new[]
                        {
                            new ModifyActionData
                            {
                                // Action id 52 together with the AclChangeOwner parameter is the
                                // pattern that ownerChangeActionExists detects. A proposal made
                                // here therefore also blocks later owner changes.
                                ActionId = 52,
                                SourceAnalyzer = Id,
                                Explanations = new[]
                                {
                                    105.ToLanguageString(GetAccountDisplayName(ServiceManager, scanStartTime,
                                        acl.OwnerAccountReference), GetAccountDisplayName(ServiceManager,
                                        scanStartTime, analyzerConfiguration.AllowedOwnerAccountReferences.First()))
                                },
                                ActionParameters = new[]
                                {
                                    new ModifyActionParameterData
                                    {
                                        Name = "AclChangeOwner",
                                        Value = new[]
                                        {
                                            acl.OwnerAccountReference,
                                            analyzerConfiguration.AllowedOwnerAccountReferences.First(),
                                        },
                                    },
                                    new ModifyActionParameterData
                                    {
                                        Name = "AclChangeChildrenOwner",
                                        Value = false
                                    },
                                    new ModifyActionParameterData
                                    {
                                        Name = "AclChangeDocumentsOwner",
                                        Value = false
                                    },
                                },
                            },
                        },
                        Hints = Array.Empty<AnalyzerHintData>()
                    }
                };
            }

            // Null means the item needs no owner change.
            return null;
        }

        /// <summary>
        /// For each action of this analyzer whose first explanation is text 105, a hint 500 is
        /// built. The hint names the current and new owner, and their display names are resolved
        /// with DateTime.MaxValue instead of the scan time. Afterwards every action from this
        /// analyzer is removed, including actions without text 105, so on read-only objects only
        /// hints remain.
        /// </summary>
        protected override void HandleReadOnlyObject(
            AnalyzerResultData analyzerResult,
            OwnerAnalyzerConfigurationData analyzerConfiguration,
            ResourceData resource)
        {
            var generatedHints = new List<AnalyzerHintData>();
            foreach (var action in analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(Id)))
            {
                if (action.Explanations?.FirstOrDefault()?.Id == 105)
                {
                    // Relies on the [current, new] layout written by AnalyzeAccessControlList.
                    // First throws if the action has no AclChangeOwner parameter.
                    var accountReferences = (AccountReferenceData[])action.ActionParameters
                        .First(ap => ap.Name.Equals("AclChangeOwner")).Value!;
                    generatedHints.Add(new AnalyzerHintData
                    {
                        SourceAnalyzer = Id,
                        Explanations = new[]
                        {
                            116.ToLanguageString(),
                            118.ToLanguageString(
                                GetAccountDisplayName(ServiceManager, DateTime.MaxValue, accountReferences[0]),
                                GetAccountDisplayName(ServiceManager, DateTime.MaxValue, accountReferences[1]))
                        },
                        HintId = 500,
                        HintParameters = new Dictionary<string, object?>()
                        {
                            {"ShareIsInherited", 116.ToLanguageString()},
                            {"AccountReferences", accountReferences[0]},
                            {"NewAccountReference", accountReferences[1]}
                        }
                    });
                }
            }

            // A null hint array is treated as empty before the new hints are appended.
            analyzerResult.Hints = (analyzerResult.Hints ?? Array.Empty<AnalyzerHintData>()).AddRange(generatedHints
                .ToArray());
            analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(Id))
                .ToArray();
        }

        /// <summary>
        /// Returns true at the first action with id 52 that has an AclChangeOwner parameter, in any
        /// existing result. The source analyzer is not checked, so an owner change proposed by
        /// another analyzer also suppresses this one.
        /// </summary>
        private bool ownerChangeActionExists(IEnumerable<AnalyzerResultData> existingAnalyzerResults)
        {
            foreach (var existingAnalyzerResult in existingAnalyzerResults)
            {
                foreach (var action in existingAnalyzerResult.Actions)
                {
                    if (action.ActionId == 52)
                    {
                        foreach (var actionParameter in action.ActionParameters)
                        {
                            if (actionParameter.Name == "AclChangeOwner")
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        protected override bool IsResultApplicableToResource(
            AnalyzerResultData analyzerResult, OwnerAnalyzerConfigurationData analyzerConfiguration,
            ResourceData resource)
        {
            // Every result applies to every resource.
            return true;
        }
    }
}
