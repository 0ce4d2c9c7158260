/*
 * Generates simulated analysis results for a resource tree. The base traversal calls
 * ProcessResource once per resource, and that method rolls each analyzer's probability. On the
 * first success it builds one result object with random warnings and errors, then adds one
 * analyzer result per successful roll, each holding ACL modification actions and hints with
 * countdown explanation IDs. hintId and nextId are instance counters, so their values keep growing
 * across every resource this instance processes. All draws come from the traversal's shared Random
 * in a fixed order, so reordering the calls changes the data produced for the same seed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using System.Security.AccessControl;
using welvanix.core.framework.constants.io;

#pragma warning disable 1591

namespace welvanix.technologies.core.simulators
{
    /// <summary>
    ///     Simulates <see cref="ResourceAnalysisResultData" />s.
    /// </summary>
    public sealed class AnalysisResourceSimulator : ResourceSimulator<AnalysisResourceOptions, ResourceAnalysisResultData>
    {
        private readonly int analysisId;
        private readonly int scanId;
        /// <summary>
        /// Running counters shared by every analyzer result this instance builds: hintId numbers
        /// hints and nextId numbers analyzer results, and both advance by one per use.
        /// </summary>
        private int hintId;
        private int nextId;

        public AnalysisResourceSimulator(Func<string, string, string> combineUri, int analysisId, int scanId) : base(combineUri)
        {
            this.analysisId = analysisId;
            this.scanId = scanId;
        }

        /// <summary>
        /// Builds the per-resource result that carries object-level warnings and errors. Each list
        /// is empty unless its probability roll succeeds, in which case it holds from 1 up to the
        /// configured maximum entries.
        /// </summary>
        private ResourceAnalysisResultData createObjectResult(string uri,
            Random random,
            int parentId,
            int objectId,
            AnalysisResourceOptions analysisOptions)
        {
            // The roll succeeds when the drawn double is below the probability; with
            // MaxObjectWarnings 3, Next(3) + 1 yields 1, 2 or 3 warnings.
            var warningCount = analysisOptions.ObjectWarningProbability > random.NextDouble()
                ? random.Next(analysisOptions.MaxObjectWarnings) + 1
                : 0;
            var errorCount = analysisOptions.ObjectErrorProbability > random.NextDouble()
                ? random.Next(analysisOptions.MaxObjectErrors) + 1
                : 0;
            var warnings = new List<LanguageStringData>();
            var errors = new List<LanguageStringData>();

            // Redrawing until the set accepts the ID keeps warning IDs distinct within one object;
            // warning IDs fall in 2000 to 2999.
            var usedIds = new HashSet<int>();
            for (var i = 0; i < warningCount; i++)
            {
                int nextWarning;
                do
                {
                    nextWarning = random.Next(1000) + 2000;
                } while (!usedIds.Add(nextWarning));

                warnings.Add(new LanguageStringData
                {
                    Id = nextWarning,
                    Parameters = new object[0]
                });
            }

            // Cleared so the same set can track error IDs, which are drawn from 3000 to 3999 and
            // are likewise kept distinct within the object.
            usedIds.Clear();
            for (var i = 0; i < errorCount; i++)
            {
                int nextError;
                do
                {
                    nextError = random.Next(1000) + 3000;
                } while (!usedIds.Add(nextError));

                errors.Add(new LanguageStringData
                {
                    Id = nextError,
                    Parameters = new object[0]
                });
            }

            return new ResourceAnalysisResultData
            {
                Uri = uri,
                AnalysisId = analysisId,
                ResourceId = objectId,
                ParentResourceId = parentId,
                ClaimId = analysisOptions.ClaimId,
                TechnologyId = analysisOptions.TechnologyId,
                SystemEntryPointId = 1,
                ScanId = scanId,
                Warnings = warnings.ToArray(),
                Errors = errors.ToArray()
            };
        }

        /// <summary>
        /// Builds one analyzer's result for the resource: ACL modification actions with ActionId
        /// 52, plus hints, each carrying generated explanations. The dictionary passed in holds the
        /// analyzer results already added for this resource and is only read here.
        /// </summary>
        private AnalyzerResultData createAnalyzerResult(string uri,
            Random random,
            string analyzerId,
            AnalysisResourceOptions analysisOptions,
            Dictionary<string, AnalyzerResultData> resultAnalyzerResults)
        {
            // Actions range from 0 to one less than the analyzer's maximum; hints range from 1 to
            // the maximum only when the analyzer has a hint entry, otherwise 0.
            var actionCount = random.Next(analysisOptions.MaxAnalyzerActions[analyzerId]);
            var hintCount = analysisOptions.MaxAnalyzerHints.TryGetValue(analyzerId, out var maxHints)
                ? random.Next(maxHints) + 1
                : 0;
            // Forcing one action when both counts are zero means every analyzer result carries
            // something; for example, a maximum of 1 action and no hint entry always draws 0
            // actions, which becomes 1.
            if (actionCount + hintCount == 0)
            {
                actionCount = 1;
            }

            var actions = new List<ModifyActionData>(actionCount);
            var hints = new List<AnalyzerHintData>(hintCount);
            // An owner change is offered only when there are at least two actions and no analyzer
            // already added for this resource produced an AclChangeOwner parameter, so later
            // analyzers fall back to entry removal once one has changed the owner.
            var ownerChangeAllowed =
                actionCount > 1 && resultAnalyzerResults.Values.All(ar => ar.Actions.All(ma =>
                    ma.ActionId != 52 ||
                    ma.ActionParameters.All(ap => ap.Name != "AclChangeOwner")));
            // When the owner change is allowed, only the first action carries it; every other
            // action removes one generated allow entry for an unwanted account.
            for (var a = 0; a < actionCount; a++)
            {
                actions.Add(new ModifyActionData
                {
                    ModifyActionId = Guid.NewGuid(),
                    AnalysisId = analysisId,
                    ClaimId = analysisOptions.ClaimId,
                    TechnologyId = analysisOptions.TechnologyId,
                    SystemEntryPointId = 1,
                    SourceAnalyzer = analyzerId,
                    ChangedObjectUri = uri,
                    RequiredModifyActions = new Dictionary<Guid, Guid>(),
                    SourceModifyActionIds = new Guid[0],
                    ActionId = 52,
                    ActionParameters = new[]
                    {
                        ownerChangeAllowed && a == 0
                            ? new ModifyActionParameterData
                            {
                                Name = "AclChangeOwner",
                                Value = new[]
                                {
                                    new AccountReferenceData
                                    {
                                        Id = "not.wanted.owner." + random.Next(100), Type = 0,
                                        ClaimId = 7
                                    },
                                    new AccountReferenceData
                                        {Id = "wanted.owner" + random.Next(100), Type = 0, ClaimId = 7}
                                }
                            }
                            : new ModifyActionParameterData
                            {
                                Name = "AclRemoveAces",
                                Value = new[]
                                {
                                    new AccessControlListEntryData
                                    {
                                        AccountReference = new AccountReferenceData
                                        {
                                            Id = "not.wanted.owner." + random.Next(100), Type = 0,
                                            ClaimId = 7
                                        },
                                        IsInherited = false,
                                        AccessMask = 197055.ToString(),
                                        Rights = 197055.ToString(),
                                        HierarchyFlags = (byte)(InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit),
                                        AccessType = (byte)AccessControlListEntryTypes.AllowType
                                    }
                                }
                            }
                    },
                    Explanations = createExplanations(analysisOptions.ExplanationsPerHint, 4302)
                });
            }

            // Hint IDs come from the instance counter, so they are unique across all resources
            // this simulator processes, not just within this result.
            for (var h = 0; h < hintCount; h++)
            {
                hints.Add(new AnalyzerHintData
                {
                    TechnologyId = analysisOptions.TechnologyId,
                    SystemEntryPointId = 1,
                    SourceAnalyzer = analyzerId,
                    HintId = hintId++,
                    ObjectUri = uri,
                    Explanations = createExplanations(analysisOptions.ExplanationsPerHint, 4202)
                });
            }

            // The description ID comes from a Random seeded with the analyzer ID's hash, so within
            // a process the same analyzer always gets the same ID between 4000 and 4099.
            return new AnalyzerResultData
            {
                Id = nextId++,
                Description = new LanguageStringData
                {
                    Id = new Random(analyzerId.GetHashCode()).Next(100) + 4000,
                    Parameters = new object[0]
                },
                Actions = actions.ToArray(),
                Hints = hints.ToArray()
            };
        }

        /// <summary>
        /// Returns explanationCount IDs counting down from firstId, with no parameters set; for 3
        /// and 4302 it yields 4302, 4301 and 4300, and for 0 an empty array.
        /// </summary>
        private LanguageStringData[] createExplanations(int explanationCount, int firstId)
        {
            var explanations = new List<LanguageStringData>();
            for (var i = 0; i < explanationCount; i++)
            {
                explanations.Add(new LanguageStringData {Id = firstId--});
            }

            return explanations.ToArray();
        }

        /// <summary>
        /// Returns null when no analyzer roll succeeds, which the base traversal treats as nothing
        /// to save. The object result is created lazily on the first successful analyzer, so its
        /// warnings and errors are drawn once per resource, and each further success adds an entry
        /// keyed by that analyzer.
        /// </summary>
        protected override ResourceAnalysisResultData ProcessResource(string resourceUri,
            int parentId,
            int objectId,
            int depth,
            string[] childUris,
            Random random,
            AnalysisResourceOptions options)
        {
            ResourceAnalysisResultData resultData = null;
            foreach (var analyzerProbability in options.AnalyzerProbabilities)
            {
                if (random.NextDouble() < analyzerProbability.Value)
                {
                    resultData = resultData ?? createObjectResult(resourceUri, random, parentId, objectId, options);
                    // Passing the result's own dictionary lets the owner-change check see the
                    // analyzers already added for this resource.
                    resultData.AnalyzerResults[analyzerProbability.Key] =
                        createAnalyzerResult(resourceUri, random, analyzerProbability.Key, options, resultData.AnalyzerResults);
                }
            }

            return resultData;
        }
    }
}
