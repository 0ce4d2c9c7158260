/*
 * Looks for explicit ACL entries whose account reference matches one in UnwantedAccountReferences,
 * which PrepareAnalyzerConfiguration in the configuration handler builds from the configured
 * values. Each match becomes a removal action explained by the account's name, and all actions are
 * bundled into one result. For read-only resources, HandleReadOnlyObject then turns this
 * analyzer's actions into hints and drops them. The finding is still reported, but nothing is left
 * to execute.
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
using welvanix.technologies.core.interfaces;

namespace welvanix.technologies.core.analyzers.acl
{
    /// <summary>
    /// Proposes removing every explicit ACE that names a configured unwanted account.
    /// </summary>
    public sealed class UnwantedAccountsAnalyzerService : AccountBasedAccessControlListAnalyzerService<UnwantedAccountsAnalyzerConfigurationData>
    {
        /// <summary>
        /// Written into SourceAnalyzer of each action and used by HandleReadOnlyObject to pick out
        /// this analyzer's actions.
        /// </summary>
        public const string Id = "welvanix.analyzer.all.unwantedAccountReference";

        public override int AnalyzerOrder { get; } = 6;

        public override string AnalyzerId => Id;

        public override bool RequireParentAcl => false;

        /// <summary>
        /// One comparer instance serves every reference match in this analyzer.
        /// </summary>
        private readonly AccountReferenceEqualityComparer comparer = new AccountReferenceEqualityComparer();

        protected override AnalyzerResultData[] AnalyzeAccessControlList(DateTime scanStartTime, UnwantedAccountsAnalyzerConfigurationData analyzerConfiguration, int parentId,
            AccessControlListData parentAcl, AccessControlListData acl, List<AnalyzerResultData> existingAnalyzerResults)
        {
            // The base runs first and its return value is ignored.
            base.AnalyzeAccessControlList(scanStartTime, analyzerConfiguration, parentId, parentAcl, acl, existingAnalyzerResults);

            // An empty or missing ACL returns an empty array rather than null.
            if ((acl == null) || (acl.Aces == null) || (acl.Aces.Length == 0))
            {
                // When entries exist but none matches, the method returns null further down, so
                // callers see both forms.
                return Array.Empty<AnalyzerResultData>();
            }

            List<ModifyActionData> actions = new List<ModifyActionData>();

            // Example: explicit A with an unwanted reference, inherited B with an unwanted
            // reference, and explicit C with another reference yield one action, for A only.
            foreach (AccessControlListEntryData ace in acl.Aces)
            {
                // Inherited ACEs are skipped because they must be removed where they are defined.
                if (!ace.IsInherited && analyzerConfiguration.UnwantedAccountReferences?.Any(ar => comparer.Equals(ar, ace.AccountReference)) == true)
                {
                    // The explanation's first entry is id 6022 with the account name from the
                    // cache; HandleReadOnlyObject relies on that position and id.
                    actions.Add(new ModifyActionData()
                    {
                        ActionId = 52,
                        SourceAnalyzer = Id,
                        Explanations = new LanguageStringData[]
                        {
                            6022.ToLanguageString(accountCache.GetAccountByReference(scanStartTime, ace.AccountReference, false).Name)
                        },
                        ActionParameters =
                        [
                            new()
                            {
                                Name = "AclRemoveAces",
                                Value = new AccessControlListEntryData[]
                                {
                                    ace
                                }
                            }
                        ]
                    });
                }
            }

            // All removals go into a single result; no matches gives null.
            return actions.Count > 0 ? new AnalyzerResultData[]
            {
                new()
                {
                    Description = 6020.ToLanguageString(),
                    Actions = actions.ToArray(),
                    Hints = new AnalyzerHintData[0]
                }
            } : null;
        }

        /// <summary>
        /// On read-only objects the removal actions cannot run, so each one becomes a hint carrying
        /// the same explanation and only this analyzer's actions are dropped; actions from other
        /// analyzers stay.
        /// </summary>
        protected override void HandleReadOnlyObject(AnalyzerResultData analyzerResult, UnwantedAccountsAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            List<AnalyzerHintData> hints = new List<AnalyzerHintData>();
            
            // Only actions whose SourceAnalyzer equals Id are looked at here.
            foreach (ModifyActionData action in analyzerResult.Actions.Where(action => action.SourceAnalyzer.Equals(Id)))
            {
                // Matches on explanation 6022, which every action this analyzer creates carries
                // first.
                if (action.Explanations.FirstOrDefault()?.Id == 6022)
                {
                    // Each hint carries the text 116 first, then the action's own explanation, and
                    // repeats the 116 text as the ShareIsInherited parameter.
                    hints.Add(new AnalyzerHintData()
                    {
                        SourceAnalyzer = Id,
                        Explanations = new LanguageStringData[]
                        {
                            116.ToLanguageString(),
                            action.Explanations.FirstOrDefault()
                        },
                        HintId = 500,
                        HintParameters = new Dictionary<string, object>()
                        {
                            { "ShareIsInherited", 116.ToLanguageString() }
                        }
                    });
                }
            }

            // New hints are appended to any existing ones, and a null Hints array is treated as
            // empty.
            analyzerResult.Hints = (analyzerResult.Hints ?? new AnalyzerHintData[0]).AddRange(hints.ToArray());
            // Must come after the loop above, which reads the very actions this line removes.
            analyzerResult.Actions = analyzerResult.Actions.Where(action => !action.SourceAnalyzer.Equals(Id)).ToArray();
        }

        protected override bool IsResultApplicableToResource(AnalyzerResultData analyzerResult, UnwantedAccountsAnalyzerConfigurationData analyzerConfiguration, ResourceData resource)
        {
            // Every result applies to every resource; neither the result nor the resource is
            // examined.
            return true;
        }
    }
}
