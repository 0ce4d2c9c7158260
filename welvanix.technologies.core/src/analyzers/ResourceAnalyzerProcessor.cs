/*
 * Evaluates configured analyzer tests against a scanned resource and turns each test that matches
 * into cloned modify actions and hints, wrapped in analysis results. The constructor fills one
 * expression environment with scan-wide variables (scanId, analysisId, now,
 * AnalyzerConfigurations) and account analysis functions. AnalyzeResource then rebinds
 * parentResource and resource on that same environment, so all calls on one instance share this
 * mutable state. A test's condition is either an expression or a condition script, and each
 * converted script is cached per test. Parameters and explanations written as "@@expression@@" are
 * evaluated against the current target resource before they are stored.
 */
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.scripting;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.core.framework.services.expressions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace welvanix.technologies.core.analyzers
{
   public sealed class ResourceAnalyzerProcessor
   {
      private readonly int analysisId;
      /// <summary>
      /// Optional hook that receives each target resource and the result just built for it. A
      /// non-null return value replaces that result; a null return, or no hook at all, keeps the
      /// built result.
      /// </summary>
      private readonly Func<ResourceData, ResourceAnalysisResultData, ResourceAnalysisResultData?>? applyResourceToResult;
      private readonly IClone clone;
      private readonly ICredentialStorage credentialStorage;
      private readonly ExpressionEvaluationEnvironment expressionEvaluationEnvironment;
      private readonly IExpressionEvaluator expressionEvaluator;
      private readonly ILogger logger;
      private readonly IScriptExecution scriptExecution;
      /// <summary>
      /// Caches each test's condition script once it has been converted, so later resources reuse
      /// the same ScriptExecutionData instead of converting the script again.
      /// </summary>
      private readonly Dictionary<ResourceAnalyzerTestConfigurationData, ScriptExecutionData> testScriptExecutions = new();

      public ResourceAnalyzerProcessor(ServiceManager serviceManager, int scanId, int analysisId, Func<ResourceData, ResourceAnalysisResultData, ResourceAnalysisResultData?>? applyResourceToResult,
         dynamic analyzerConfigurations)
      {
         this.analysisId = analysisId;
         this.applyResourceToResult = applyResourceToResult;
         expressionEvaluator = serviceManager.GetFeature<IExpressionEvaluator>();
         credentialStorage = serviceManager.GetFeature<ICredentialStorage>();
         scriptExecution = serviceManager.GetFeature<IScriptExecution>();
         clone = serviceManager.GetFeature<IClone>();
         logger = serviceManager.GetFeature<ILogger>();
         expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(serviceManager);
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("scanId", scanId));
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("analysisId", analysisId));
         // The time is read only once, here, so every expression this instance evaluates sees the
         // same "now", however many resources it processes.
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("now", serviceManager.GetFeature<ICurrentTime>().GetCurrentUtcTime()));
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("AnalyzerConfigurations", analyzerConfigurations));
         expressionEvaluationEnvironment.AddAccountAnalysisFunctions(serviceManager);
      }

      /// <summary>
      /// Returns null when the analyzer does not apply or nothing matched. Otherwise it returns one
      /// result for each target resource that produced at least one action or hint.
      /// </summary>
      public ResourceAnalysisResultData[]? AnalyzeResource(ResourceData parentResource, ResourceData resource, ResourceAnalyzerConfigurationData resourceAnalyzer)
      {
         // The analyzer applies only when the resource's technology id is listed and at least one
         // configured object type has all its bits set in the resource's ObjectType. Example: type
         // 0b0110 against resource 0b0111 gives 0b0110 & 0b0111 = 0b0110, so it matches; against
         // 0b0100 it gives 0b0100, so it does not. An empty TechnologyIds or ObjectTypes list
         // makes All true, so the method returns null.
         if (resourceAnalyzer.TechnologyIds.All(tid => tid != resource.TechnologyId) || resourceAnalyzer.ObjectTypes.All(ot => (ot & resource.ObjectType) != ot))
         {
            return null;
         }

         var analysisResults = new List<ResourceAnalysisResultData>();
         // parentResource is bound once per call, while resource is bound again for every test and
         // every target.
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("parentResource", parentResource));
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("resource", resource));

         foreach (var test in resourceAnalyzer.Tests)
         {
            // A previous test's target loop may have left "resource" bound to some other target,
            // so it is reset before this test's condition is evaluated.
            expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("resource", resource));

            // An exception ends only the current test. Results already added for earlier targets
            // of this test are kept, and the loop goes on with the next test.
            try
            {
               if (testCondition(test))
               {
                  var resources = new[] { resource };

                  if (!String.IsNullOrEmpty(test.Resources))
                  {
                     // The Resources expression has to yield an enumerable whose elements are all
                     // ResourceData. Any other element makes Cast throw, and the catch below
                     // handles it.
                     resources = expressionEvaluator.Evaluate<IEnumerable>(test.Resources, expressionEvaluationEnvironment).Cast<ResourceData>().ToArray();
                  }

                  foreach (var r in resources)
                  {
                     var actions = new List<ModifyActionData>();
                     var hints = new List<AnalyzerHintData>();
                     // Rebinding "resource" to each target makes "@@...@@" parameters below
                     // evaluate against that target. Each test rebinds it to the original resource
                     // before its condition runs.
                     expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("resource", r));

                     if (test.Actions?.Length > 0)
                     {
                        foreach (var action in test.Actions!)
                        {
                           // The fields below are overwritten for each target, so the code works
                           // on a copy instead of the configured action.
                           var actionClone = clone.CloneObject(action);
                           var modifyActionParameters = new List<ModifyActionParameterData>(actionClone.ActionParameters?.Length ?? 0);

                           if (actionClone.ActionParameters?.Length > 0)
                           {
                              foreach (var actionParameter in actionClone.ActionParameters!)
                              {
                                 // Values not wrapped in "@@" markers are copied unchanged.
                                 modifyActionParameters.Add(new ModifyActionParameterData { Name = actionParameter.Name, Value = replaceExpressions(actionParameter.Value)! });
                              }
                           }

                           // A new id is created for each target, so one configured action
                           // produces a distinct action id for every resource it applies to.
                           actionClone.ModifyActionId = Guid.NewGuid();
                           actionClone.AnalysisId = analysisId;
                           actionClone.SourceAnalyzer = resourceAnalyzer.Information.AnalyzerId;
                           actionClone.ClaimId = r.ClaimId;
                           actionClone.TechnologyId = r.TechnologyId;
                           actionClone.SystemEntryPointId = r.SystemEntryPointId;
                           actionClone.ChangedObjectUri = r.Uri;
                           actionClone.ActionParameters = modifyActionParameters.ToArray();
                           // The explanation array is rewritten in place and the same array is
                           // returned.
                           actionClone.Explanations = replaceExpressions(actionClone.Explanations)!;
                           actions.Add(actionClone);
                        }
                     }

                     if (test.Hints?.Length > 0)
                     {
                        foreach (var hint in test.Hints!)
                        {
                           var hintClone = clone.CloneObject(hint);

                           if (hintClone.HintParameters?.Count > 0)
                           {
                              // The keys are copied to an array first, because assigning into the
                              // dictionary while enumerating its live key collection would throw.
                              foreach (var key in hintClone.HintParameters.Keys.ToArray())
                              {
                                 hintClone.HintParameters[key] = replaceExpressions(hintClone.HintParameters[key])!;
                              }
                           }

                           hintClone.SourceAnalyzer = resourceAnalyzer.Information.AnalyzerId;
                           hintClone.TechnologyId = r.TechnologyId;
                           hintClone.SystemEntryPointId = r.SystemEntryPointId;
                           hintClone.ObjectUri = r.Uri;
                           hintClone.Explanations = replaceExpressions(hintClone.Explanations)!;
                           hints.Add(hintClone);
                        }
                     }

                     // A target that yields neither actions nor hints adds no result at all.
                     if (actions.Count > 0 || hints.Count > 0)
                     {
                        // Each result holds exactly one entry, keyed by this analyzer's id.
                        var analysisResult = new ResourceAnalysisResultData
                                             {
                                                AnalyzerResults = new Dictionary<String, AnalyzerResultData>
                                                                  {
                                                                     {
                                                                        resourceAnalyzer.Information.AnalyzerId, new AnalyzerResultData
                                                                                                                 {
                                                                                                                    Description = resourceAnalyzer.Information.Description,
                                                                                                                    Actions = actions.ToArray(),
                                                                                                                    Hints = hints.ToArray()
                                                                                                                 }
                                                                     }
                                                                  }
                                             };

                        analysisResults.Add(applyResourceToResult?.Invoke(r, analysisResult) ?? analysisResult);
                     }
                  }
               }
            }
            catch (Exception exception)
            {
               // The log entry holds the analyzer id, the test's condition, the original resource
               // serialized as indented JSON and the exception. The same text is used when the
               // failure came from evaluating Resources or building actions rather than from the
               // condition.
               var text = new StringBuilder();
               text.AppendLine("Error while evaluating condition for resource for analyzer " + resourceAnalyzer.Information.AnalyzerId + "!");
               text.AppendLine("- Condition: " + test.Condition);
               text.AppendLine("- Resource: " + JsonConvert.SerializeObject(resource, Formatting.Indented));
               text.AppendLine($"- Exception: {exception}");
               logger.Error(resourceAnalyzer.Information.AnalyzerId ?? "", text.ToString());
            }
         }

         // No results gives null rather than an empty array, the same return as when the analyzer
         // does not apply.
         return analysisResults.Count > 0 ? analysisResults.ToArray() : null;
      }

      /// <summary>
      /// A non-empty Condition expression takes precedence over ConditionScript. A test with
      /// neither evaluates to false and never fires.
      /// </summary>
      private Boolean testCondition(ResourceAnalyzerTestConfigurationData test)
      {
         if (!String.IsNullOrEmpty(test.Condition))
         {
            return expressionEvaluator.Evaluate<Boolean>(test.Condition!, expressionEvaluationEnvironment);
         }

         if (test.ConditionScript != null)
         {
            if (!testScriptExecutions.TryGetValue(test, out var scriptExecutionData))
            {
               // The script is converted against the shared environment on first use, and this
               // conversion is stored for the life of the processor.
               scriptExecutionData = test.ConditionScript.ConvertToScriptExecution(credentialStorage, expressionEvaluator, expressionEvaluationEnvironment);
               testScriptExecutions[test] = scriptExecutionData;
            }

            var scriptResult = scriptExecution.ExecuteScript(scriptExecutionData, false);
            // The test passes only when the script result reports a true result.
            return scriptResult.HasTrueResult();
         }

         return false;
      }

      /// <summary>
      /// Each element's parameters are rewritten in place. Null or empty input is returned as it
      /// is.
      /// </summary>
      private LanguageStringData[]? replaceExpressions(LanguageStringData[]? languageStringValues)
      {
         if (languageStringValues?.Length > 0)
         {
            for (var i = 0; i < languageStringValues.Length; i++)
            {
               languageStringValues[i] = replaceExpressions(languageStringValues[i])!;
            }
         }

         return languageStringValues;
      }

      /// <summary>
      /// Only the Parameters entries are replaced; the language string object itself is returned
      /// unchanged.
      /// </summary>
      private LanguageStringData? replaceExpressions(LanguageStringData? languageStringValue)
      {
         if (languageStringValue.Parameters?.Length > 0)
         {
            for (var i = 0; i < languageStringValue.Parameters.Length; i++)
            {
               languageStringValue.Parameters[i] = replaceExpressions(languageStringValue.Parameters[i])!;
            }
         }

         return languageStringValue;
      }

      private Object? replaceExpressions(Object? objectValue)
      {
         var returnedValue = objectValue;

         if (objectValue is String stringValue && stringValue.StartsWith("@@", StringComparison.OrdinalIgnoreCase) && stringValue.EndsWith("@@", StringComparison.OrdinalIgnoreCase))
         {
            returnedValue = expressionEvaluator.Evaluate<Object?>(stringValue.Substring(2, stringValue.Length - 4), expressionEvaluationEnvironment);
         }

         return returnedValue;
      }
   }
}
