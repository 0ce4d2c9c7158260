/*
 * Decides which child tasks a system analysis task starts and keeps a pipeline progress variable
 * for it, all inside GetChildrenTasks. In the Executing state it counts the scan's resources and
 * builds a progress variable name from the scan and analysis ids, storing that name on the result
 * value. It then creates one object-tree task per root resource when top-down or bottom-up
 * analyzers are given, and one ACL task when ACL analyzers are given. Finally it seeds the
 * pipeline variable with expected counts and zeroed counters. In any other state it reads the
 * variable back and writes a status message to the executing pipeline task, returning no children.
 */
using System.Linq;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.analyzer
{
    /// <summary>
    /// This workflow implementation is used to start a analyzis task tree for each root resource found
    /// and an ACL analysis task if ACL analyzers are configured.
    /// </summary>
    /// <seealso cref="welvanix.core.framework.services.tasks.taskScheduler.TaskWorkflowBase{welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter, welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult}" />
    public sealed class SystemAnalysisTaskWorkflow
        : welvanix.core.framework.services.tasks.taskScheduler.TaskWorkflowBase<welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter,
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult>
    {
        /// <summary>
        /// This method creates the object tree and ACL analysis sub tasks when the task state is executed
        /// and initializes the analysis progress pipeline variable.
        /// Otherwise it updates the status message of the executing pipeline task with the analysis progress.
        /// </summary>
        /// <param name="serviceManager">The service manager instance to access service methods and environment properties.</param>
        /// <param name="taskConfiguration">The task configuration of the scan.</param>
        /// <param name="configurationParameter">The task configuration parameter.</param>
        /// <param name="taskResult">The task result data of the scan.</param>
        /// <param name="resultValue">The task result value of the scan.</param>
        /// <returns>
        /// Returns an array of task configuration data objects.
        /// These data objects are used to schedule the resulting sub tasks and start dependent sub task workflow methods.
        /// </returns>
        protected override welvanix.core.framework.data.tasks.TaskConfigurationData[] GetChildrenTasks(
            welvanix.core.framework.services.ServiceManager serviceManager,
            welvanix.core.framework.data.tasks.TaskConfigurationData taskConfiguration,
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter configurationParameter,
            welvanix.core.framework.data.tasks.TaskResultData taskResult,
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult resultValue)
        {
            // Child tasks and the progress variable are created only in this state. Every other
            // state skips to the status message update below and returns an empty array.
            if (taskResult.TaskState == TaskStates.Executing)
            {
                // setup default variable values
                welvanix.technologies.core.interfaces.scan.IResourceStorage resourceStorage =
                    serviceManager.GetFeature<welvanix.technologies.core.interfaces.scan.IResourceStorage>(logWarningOnNotExisting: true);
                // The total resource count of the scan is used as the expected number of objects
                // for each tree direction that has analyzers.
                long resourceCount = resourceStorage.GetResourceCount(configurationParameter.ScanId);
                long topDownResourceCount = 0;
                long aclCount = 0;
                System.Collections.Generic.List<welvanix.core.framework.data.tasks.TaskConfigurationData> tasks
                    = new System.Collections.Generic.List<welvanix.core.framework.data.tasks.TaskConfigurationData>();
                // Set one second before the current UTC time and shared by every child task
                // created below, so each child's scheduled time already lies in the past when it
                // is created.
                System.DateTime timestamp
                    = serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.ICurrentTime>(logWarningOnNotExisting: true).GetCurrentUtcTime().Subtract(System.TimeSpan.FromSeconds(1));
                // Scan 42 with analysis 7 gives "varAnalysis_42_7". It is stored on resultValue so
                // the non-executing branch can find the same variable later, and every child task
                // gets it in its parameter.
                resultValue.AnalysisProgressVariableName = $"varAnalysis_{configurationParameter.ScanId}_{resultValue.AnalysisId}";
                
                // The property pattern treats a null array and an empty array alike, so either
                // kind of list means that direction has no analyzers.
                if (configurationParameter.TopDownAnalyzerIds is { Length: > 0 }
                    || configurationParameter.BottomUpAnalyzerIds is { Length: > 0 })
                {
                    // Each direction with analyzers adds the full resource count. With 1000
                    // resources and both lists set the result is 2000, and with only bottom-up
                    // analyzers it is 1000. Despite its name, the variable therefore also covers
                    // bottom-up work.
                    topDownResourceCount = (configurationParameter.TopDownAnalyzerIds is { Length: > 0 }
                        ? resourceCount
                        : 0) + (configurationParameter.BottomUpAnalyzerIds is { Length: > 0 }
                        ? resourceCount
                        : 0);
                    
                    // One "welvanix.analyzer.object" task is created per root resource, parented
                    // to this task and copying its context, site and priority. Both analyzer id
                    // lists are passed on as they are, even when one is null or empty. If the scan
                    // has no root resources, no object tasks are added, but the expected count
                    // above is still kept.
                    tasks.AddRange(serviceManager.GetFeature<welvanix.technologies.core.interfaces.scan.IResourceStorage>(logWarningOnNotExisting: true)
                                                 .ReadRootResources(configurationParameter.ScanId)
                                                 .Select(rootResource => new welvanix.core.framework.data.tasks.TaskConfigurationData
                                                                         {
                                                                             ContextId = taskConfiguration.ContextId,
                                                                             ParentTaskId = taskConfiguration.Id,
                                                                             Priority = taskConfiguration.Priority,
                                                                             ScheduledTime = timestamp,
                                                                             SiteId = taskConfiguration.SiteId,
                                                                             TaskTypeId = "welvanix.analyzer.object",
                                                                             Parameter = new welvanix.technologies.core.data.analyzer.ObjectTreeAnalysisTaskParameter
                                                                                         {
                                                                                             PipelineId = configurationParameter.PipelineId,
                                                                                             PipelineTaskId = configurationParameter.PipelineTaskId,
                                                                                             ScanId = configurationParameter.ScanId,
                                                                                             AnalysisId = resultValue.AnalysisId,
                                                                                             AnalysisProgressVariableName = resultValue.AnalysisProgressVariableName,
                                                                                             CurrentAnalysisDepth = 2,
                                                                                             TopDownAnalyzerIds = configurationParameter.TopDownAnalyzerIds,
                                                                                             BottomUpAnalyzerIds = configurationParameter.BottomUpAnalyzerIds,
                                                                                             AnalyzerConfiguration = configurationParameter.AnalyzerConfiguration,
                                                                                             AnalysisResource = rootResource
                                                                                         }
                                                                         }));
                }
                
                // ACL work is scheduled only when ACL analyzer ids are given. Otherwise aclCount
                // stays 0 and the progress variable starts with no ACL objects.
                if (configurationParameter.AclAnalyzerIds is { Length: > 0 })
                {
                    // The ACL id count is read from the resource storage for this scan and logged
                    // before the task is built.
                    aclCount = resourceStorage.GetResourceScanAclIdCount(configurationParameter.ScanId);
                    serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(logWarningOnNotExisting: true)
                                  .Debug(this.GetType().Name, $"Starting ACL analysis: {aclCount} ACLs found.");
                    
                    // The block size comes from the "analyzer.acl.aclBlockSize" setting, read
                    // through IConfigurationHandler, with 2500 used when the setting is absent.
                    int aclBlockSize = ((welvanix.core.framework.interfaces.configuration.IConfigurationHandler)
                        serviceManager.GetFeature<welvanix.core.framework.interfaces.configuration.IApplicationConfiguration>(logWarningOnNotExisting: true))
                        .GetValue<int>("analyzer.acl.aclBlockSize", 2500);

                    // Only one ACL task is scheduled here. It starts at ACL index 0, covers up to
                    // one block, and also carries the total count. With 6000 ACLs and the default
                    // block size, this task is given indexes 0 to 2499 and a total of 6000.
                    tasks.Add(new welvanix.core.framework.data.tasks.TaskConfigurationData
                              {
                                  ContextId = taskConfiguration.ContextId,
                                  ParentTaskId = taskConfiguration.Id,
                                  Priority = taskConfiguration.Priority,
                                  ScheduledTime = timestamp,
                                  SiteId = taskConfiguration.SiteId,
                                  TaskTypeId = "welvanix.analyzer.acl",
                                  Parameter = new welvanix.technologies.core.data.analyzer.AccessControlListAnalysisTaskParameter
                                              {
                                                  PipelineId = configurationParameter.PipelineId,
                                                  PipelineTaskId = configurationParameter.PipelineTaskId,
                                                  ScanId = configurationParameter.ScanId,
                                                  AnalysisId = resultValue.AnalysisId,
                                                  FirstAclIdIndex = 0,
                                                  AclIdCount = aclBlockSize,
                                                  TotalAclCount = (int)aclCount,
                                                  AnalysisProgressVariableName = resultValue.AnalysisProgressVariableName,
                                                  AclAnalyzerIds = configurationParameter.AclAnalyzerIds,
                                                  AnalyzerConfiguration = configurationParameter.AnalyzerConfiguration
                                              }
                              });
                }

                // Initialize the analysis progress variable of the pipeline
                if (!string.IsNullOrEmpty(configurationParameter.PipelineTaskId))
                {
                    // This seeds the variable only when a pipeline task id is present; its
                    // returned value is ignored here. The expected totals come from the counts
                    // above and all processed counters start at 0. With 2000 tree objects and 300
                    // ACLs, the variable starts as TreeAnalysisObjectCount 2000 and
                    // AclAnalysisObjectCount 300, with everything else 0. Child tasks still
                    // receive the variable name even when this step is skipped.
                    serviceManager.GetFeature<welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage>(logWarningOnNotExisting: true)
                                  .CalculatePipelineVariable(configurationParameter.PipelineId, 
                                                             resultValue.AnalysisProgressVariableName,
                                                             "new('TreeAnalysisObjectCount', " + topDownResourceCount + ", " +
                                                             "    'AclAnalysisObjectCount', " + aclCount + ", " +
                                                             "    'ProcessedTopDownScanObjectCount', 0, " +
                                                             "    'ProcessedBottomUpScanObjectCount', 0, " +
                                                             "    'ProcessedAclObjectCount', 0, " +
                                                             "    'TotalAnalysisResultCount', 0)");
                }
                
                // The result is empty when none of the three analyzer lists is given, so no
                // children are scheduled.
                return tasks.ToArray();
            }
            
            // Update the status message of the executing pipeline task
            if (    !string.IsNullOrEmpty(configurationParameter.PipelineTaskId)
                 && !string.IsNullOrEmpty(resultValue.AnalysisProgressVariableName))
            {
                // This branch needs both a pipeline task id and a variable name from the executing
                // run. Without the name there is no variable to read.
                welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage pipelineStorage =
                    serviceManager.GetFeature<welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage>(logWarningOnNotExisting: true);
                // Each field of the expression is assigned its own current value, so this call
                // reads the variable back without changing any count. The result is dynamic, so
                // its fields are only resolved at run time.
                dynamic                                                  analysisProgress =
                    pipelineStorage.CalculatePipelineVariable(configurationParameter.PipelineId,
                                                              resultValue.AnalysisProgressVariableName,
                                                              "new('TreeAnalysisObjectCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".TreeAnalysisObjectCount, " +
                                                              "    'AclAnalysisObjectCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".AclAnalysisObjectCount, " +
                                                              "    'ProcessedTopDownScanObjectCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".ProcessedTopDownScanObjectCount, " +
                                                              "    'ProcessedBottomUpScanObjectCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".ProcessedBottomUpScanObjectCount, " +
                                                              "    'ProcessedAclObjectCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".ProcessedAclObjectCount, " +
                                                              "    'TotalAnalysisResultCount', " +
                                                              resultValue.AnalysisProgressVariableName + ".TotalAnalysisResultCount)");

                // A status message is written only when the variable came back and the expected
                // tree and ACL totals add up to more than zero. The casts turn the dynamic fields
                // into ints before adding.
                if (    analysisProgress != null
                     && ((int)analysisProgress.TreeAnalysisObjectCount + (int)analysisProgress.AclAnalysisObjectCount) > 0)
                {
                    // The message uses language string 161 with three arguments: the combined
                    // expected object count, the analysis result count and the current UTC time.
                    // With 2000 tree objects and 300 ACLs, the first argument is 2300.
                    pipelineStorage.SetExecutingTaskStatusMessage(configurationParameter.PipelineId, 
                                                                  configurationParameter.PipelineTaskId,
                                                                  welvanix.core.framework.extensions.LanguageStringExtension
                                                                                   .ToLanguageString(161,
                                                                                                     new object[]
                                                                                                     {
                                                                                                         (int)analysisProgress.TreeAnalysisObjectCount
                                                                                                       + (int)analysisProgress.AclAnalysisObjectCount,
                                                                                                         analysisProgress.TotalAnalysisResultCount,
                                                                                                         serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.ICurrentTime>(logWarningOnNotExisting: true)
                                                                                                                       .GetCurrentUtcTime()
                                                                                                     }));
                }
            }
            
            // States other than Executing never create child tasks, whether or not a status
            // message was written above.
            return System.Array.Empty<welvanix.core.framework.data.tasks.TaskConfigurationData>();
        }
    }
}
