/*
 * Subclasses supply the storage query, the status messages and the setup and teardown of a per-run
 * context; this class drives the run. StartAnalysis converts the untyped configuration and hands
 * off to startAnalysis. That method calls PrepareAnalysis, then ProcessResources, and always calls
 * FinishAnalysis on the context afterwards. ProcessResources opens a queue receiver, asks resource
 * storage to fill that queue and reads resources until the stream ends. Each resource is checked
 * against every definition loaded by the base Load, and matches go to the caller's save callback.
 * One expression environment serves the whole run, and "resource" is rebound on it for each
 * resource.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.expressions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using System;
using System.Diagnostics;
using System.Linq;

namespace welvanix.technologies.core.analyzers
{
   /// <summary>
   /// Runs a definition-based analysis over resources streamed from a scan query, reporting
   /// progress to the task pipeline.
   /// </summary>
   public abstract class ResourceSystemAnalyzerTaskEngineService<TAnalyzerConfiguration, TAnalysisContext> : ResourceSystemAnalyzerService, ISystemAnalyzer
   {
      #region Properties

      /// <summary>
      /// Each concrete analyzer supplies this value. Results built here are keyed by each
      /// definition's AnalyzerId, not by this property.
      /// </summary>
      public abstract String AnalyzerId { get; }

      #endregion

      #region Fields


      /// <summary>
      /// Read once per run, so every resource in one run sees the same "now" value.
      /// </summary>
      [InjectedService(RunLevel.Load)] protected ICurrentTime currentTime = default!;
      /// <summary>
      /// Every status message goes to the pipeline and task ids carried by the task parameter.
      /// </summary>
      [InjectedService(RunLevel.Load)] protected ITaskPipelineStorage taskPipelineStorage = default!;
      /// <summary>
      /// Evaluates each definition's Condition against the run's shared environment.
      /// </summary>
      [InjectedService(RunLevel.Load)] protected IExpressionEvaluator expressionEvaluator = default!;

      /// <summary>
      /// QueryResources does not return resources. It pushes them into the named queue that the
      /// receiver stream reads.
      /// </summary>
      [InjectedService(RunLevel.Load)] protected IResourceStorage resourceStorage = default!;

      #endregion

      #region Construction

      #endregion

      #region Methods

      /// <summary>
      /// Called once per run, before any resource is read. The returned context is passed to every
      /// status message method and to FinishAnalysis.
      /// </summary>
      protected abstract TAnalysisContext PrepareAnalysis(TAnalyzerConfiguration analyzerConfiguration);
      /// <summary>
      /// Sent before the storage query is issued.
      /// </summary>
      protected abstract LanguageStringData GetAnalysisStartStatusMessage(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext);
      /// <summary>
      /// Sent at most about every 5 seconds while resources are being read.
      /// </summary>
      protected abstract LanguageStringData GetAnalysisProgressStatusMessage(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext);
      /// <summary>
      /// Sent only after the stream has ended. It is not sent when the storage query is rejected or
      /// when ProcessResources throws.
      /// </summary>
      protected abstract LanguageStringData GetAnalysisResultStatusMessage(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext);
      /// <summary>
      /// Called once per run, as the filter argument of QueryResources.
      /// </summary>
      protected abstract StorageQueryData CreateStorageQuery();
      /// <summary>
      /// Runs from a finally block, so it runs even when resource processing throws, as long as
      /// PrepareAnalysis succeeded.
      /// </summary>
      protected abstract void FinishAnalysis(TAnalysisContext analysisContext);

      /// <summary>
      /// Runs synchronously. Results reach saveResourceAnalysisResult during this call, and the
      /// method returns after the last resource has been analyzed.
      /// </summary>
      public void StartAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, Object analyzerConfiguration, Func<Boolean> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
      {
         // A serialize and deserialize round trip turns the untyped configuration object into
         // TAnalyzerConfiguration. The isCanceled and result arguments are not passed on.
         startAnalysis(parameter, objectSerializer.Deserialize<TAnalyzerConfiguration>(objectSerializer.Serialize(analyzerConfiguration, true), true), saveResourceAnalysisResult);
      }

      /// <summary>
      /// This overload does nothing. Per-run cleanup happens in the protected
      /// FinishAnalysis(TAnalysisContext), which startAnalysis calls.
      /// </summary>
      public void FinishAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, dynamic analyzerConfiguration, Func<Boolean> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
      {
      }

      /// <summary>
      /// Only "now" and the account analysis functions are set here. "resource" is added later, per
      /// resource, by AnalyzeResource.
      /// </summary>
      private IExpressionEvaluationEnvironment createExpressionEvaluationEnvironment()
      {
         var expressionEvaluationEnvironment = new ExpressionEvaluationEnvironment(ServiceManager);
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("now", currentTime.GetCurrentUtcTime()));
         expressionEvaluationEnvironment.AddAccountAnalysisFunctions(ServiceManager);
         return expressionEvaluationEnvironment;
      }

      private void startAnalysis(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
      {
         // PrepareAnalysis runs outside the try block, so FinishAnalysis is called only when
         // preparation succeeded.
         var analysisContext = PrepareAnalysis(analyzerConfiguration);

         try
         {
            ProcessResources(parameter, analyzerConfiguration, analysisContext, saveResourceAnalysisResult);
         }
         finally
         {
            // An exception from ProcessResources still propagates after this cleanup. Errors in a
            // single definition are caught and logged inside AnalyzeResource, so they do not reach
            // this point.
            FinishAnalysis(analysisContext);
         }
      }

      protected virtual void ProcessResources(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
      {
         // A new GUID on every call gives each run its own queue name, so two runs never read from
         // the same queue.
         var queueName = Guid.NewGuid();
         taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, GetAnalysisStartStatusMessage(parameter, analyzerConfiguration, analysisContext));

         // The receiver is created before the query names the same queue, so resources pushed to
         // it have a listener.
         using (var queueReceiverStream = new QueueReceiverStream<ResourceData>(ServiceManager, queueName.ToString(), 120))
         {
            // A false return means the query was not accepted. Accepted results arrive through
            // queueReceiverStream under queueName.
            if (!resourceStorage.QueryResources(parameter.ScanId, 255 /* all resource parts */, CreateStorageQuery(), queueName))
            {
               // If the query is rejected, the method returns early without setting a final result
               // status message.
               return;
            }

            // Created only after the query is accepted. It is built once and reused for every
            // resource in this run.
            var expressionEvaluationEnvironment = createExpressionEvaluationEnvironment();
            // Timing starts before the first read, so the first progress report comes about 5
            // seconds into reading.
            var stopwatch = Stopwatch.StartNew();

            while (true)
            {
               // A false Read ends the analysis; the 120 given to the stream is passed to its
               // constructor.
               if (!queueReceiverStream.Read(out var resource))
               {
                  break;
               }

               // Exceptions thrown by saveResourceAnalysisResult also occur inside
               // AnalyzeResource's per-definition try block, so they are logged rather than ending
               // the loop.
               AnalyzeResource(parameter, analyzerConfiguration, analysisContext, saveResourceAnalysisResult, expressionEvaluationEnvironment, resource);

               // Progress is reported at most about every 5 seconds, and only after a resource has
               // been processed. A single slow resource therefore delays the report.
               if (stopwatch.ElapsedMilliseconds >= 5000L)
               {
                  // Evaluated after the resource that crossed the threshold has been analyzed. For
                  // example, with resources finishing at 4.9 s and 5.2 s, only the second one
                  // triggers this report.
                  taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, GetAnalysisProgressStatusMessage(parameter, analyzerConfiguration, analysisContext));
                  // Restarting rather than subtracting means leftover time is dropped. The next
                  // report comes at least 5 seconds after this one.
                  stopwatch.Restart();
               }
            }
         }

         // Set only after the stream has been disposed and every resource processed.
         taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, GetAnalysisResultStatusMessage(parameter, analyzerConfiguration, analysisContext));
      }

      /// <summary>
      /// Subclasses can override this to change per-resource matching. The environment passed in is
      /// the one shared across the whole run.
      /// </summary>
      protected virtual void AnalyzeResource(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, Action<ResourceAnalysisResultData> saveResourceAnalysisResult, IExpressionEvaluationEnvironment expressionEvaluationEnvironment, ResourceData resource)
      {
         // One environment is shared for the whole run; this overwrites "resource" before each
         // definition's condition is evaluated.
         expressionEvaluationEnvironment.SetVariableValue(new ExpressionVariableData("resource", resource));

         // AnalyzerDefinitions holds only definitions that passed the filter in Load. When it is
         // empty, no resource produces a result.
         foreach (var analyzerDefinition in AnalyzerDefinitions)
         {
            // The try block is per definition, so a failing condition skips only that definition
            // for this resource.
            try
            {
               // A resource whose TechnologyId is 3 matches only definitions that list 3. Load has
               // already ensured that TechnologyIds is non-empty.
               if (analyzerDefinition.TechnologyIds.Contains(resource.TechnologyId))
               {
                  // Object types are a flag test: the resource must carry every bit of at least
                  // one listed type. The condition is evaluated only when that test passes.
                  if (analyzerDefinition.ResourceObjectTypes.Any(objectType => (resource.ObjectType & objectType) == objectType) && expressionEvaluator.Evaluate<Boolean>(analyzerDefinition.Condition, expressionEvaluationEnvironment))
                  {
                     // Definition results carry hints only, never actions; hint explanations are
                     // passed through without expression replacement.
                     saveResourceAnalysisResult(new ResourceAnalysisResultData
                                                {
                                                   AnalysisId = parameter.AnalysisId,
                                                   ScanId = resource.ScanId,
                                                   ResourceId = resource.ResourceId,
                                                   ParentResourceId = resource.ParentResourceId,
                                                   ClaimId = resource.ClaimId,
                                                   TechnologyId = resource.TechnologyId,
                                                   SystemEntryPointId = resource.SystemEntryPointId,
                                                   Uri = resource.Uri,
                                                   AnalyzerResults = new()
                                                                     {
                                                                        {
                                                                           analyzerDefinition.Information.AnalyzerId, new()
                                                                                                                      {
                                                                                                                         Description = analyzerDefinition.Information.Description,
                                                                                                                         Actions = new ModifyActionData[0],
                                                                                                                         Hints = analyzerDefinition.Hints
                                                                                                                                                   .Select(hint => new AnalyzerHintData
                                                                                                                                                                   {
                                                                                                                                                                      SourceAnalyzer = analyzerDefinition.Information.AnalyzerId,
                                                                                                                                                                      HintId = hint.Id,
                                                                                                                                                                      Explanations = hint.Explanations,
                                                                                                                                                                      ObjectUri = resource.Uri,
                                                                                                                                                                      SystemEntryPointId = resource.SystemEntryPointId,
                                                                                                                                                                      TechnologyId = resource.TechnologyId,
                                                                                                                                                                   })
                                                                                                                                                   .ToArray()
                                                                                                                      }
                                                                        }
                                                                     }
                                                });
                  }
               }
            }
            catch (Exception exception)
            {
               // Information may be null here, which is why it is read with ?. The loop then
               // continues with the next definition.
               LogError($"Analyzer definition '{analyzerDefinition.Information?.AnalyzerId}' failed for resource '{resource.ResourceId}': {exception}");
            }
         }
      }

      #endregion
   }
}
