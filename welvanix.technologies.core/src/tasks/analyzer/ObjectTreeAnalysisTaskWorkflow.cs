/*
 * Walks a tree of scanned resources one level at a time: once an object analysis task finishes,
 * this workflow updates the pipeline's progress counters with the task's results and then creates
 * one child task for every child of the resources the result lists for further analysis. Progress
 * is kept in a shared pipeline variable, which is updated and read back in a single call before
 * the status message is set. Child tasks inherit the parent's context, priority, site and analysis
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.core.tasks.analyzer
{
    /// <summary>
    /// This task walks through a top-down tree of objects
    /// </summary>
    public sealed class ObjectTreeAnalysisTaskWorkflow : TaskWorkflowBase<ObjectTreeAnalysisTaskParameter, ObjectTreeAnalysisTaskResult>
    {
        #region Methods
        /// <inheritdoc />
        protected override TaskConfigurationData[] GetChildrenTasks(
            ServiceManager serviceManager,
            TaskConfigurationData taskConfiguration,
            ObjectTreeAnalysisTaskParameter configurationParameter,
            TaskResultData taskResult,
            ObjectTreeAnalysisTaskResult resultValue)
        {
            // Sets the child tasks' scheduled time to one second before the current UTC time.
            var now = serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.ICurrentTime>().GetCurrentUtcTime().Subtract(TimeSpan.FromSeconds(1));

            // Progress is reported only when both a pipeline task and a progress variable name are
            // configured; otherwise the method goes straight to building children.
            if (!string.IsNullOrEmpty(configurationParameter.PipelineTaskId) && !string.IsNullOrEmpty(configurationParameter.AnalysisProgressVariableName))
            {
                var taskPipelineStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage>();
                // Builds an expression that rebuilds the progress variable from its own fields,
                // adding this task's top-down, bottom-up and result counts to the three running
                // totals and leaving the other three fields unchanged.
                var echoExpression = "new("
                                     + $"'TreeAnalysisObjectCount', {configurationParameter.AnalysisProgressVariableName}.TreeAnalysisObjectCount,"
                                     + $"     'AclAnalysisObjectCount', {configurationParameter.AnalysisProgressVariableName}.AclAnalysisObjectCount,"
                                     + $"     'ProcessedTopDownScanObjectCount', {configurationParameter.AnalysisProgressVariableName}.ProcessedTopDownScanObjectCount + {resultValue.AnalyzedTopDownObjectCount},"
                                     + $"     'ProcessedBottomUpScanObjectCount', {configurationParameter.AnalysisProgressVariableName}.ProcessedBottomUpScanObjectCount + {resultValue.AnalyzedBottomUpObjectCount},"
                                     + $"     'ProcessedAclObjectCount', {configurationParameter.AnalysisProgressVariableName}.ProcessedAclObjectCount,"
                                     + $"     'TotalAnalysisResultCount', {configurationParameter.AnalysisProgressVariableName}.TotalAnalysisResultCount + {resultValue.AnalysisResultCount})";

                // The updated variable is returned as a dynamic object, so its fields are only
                // resolved at run time, and a null result skips the status message.
                dynamic result = taskPipelineStorage.CalculatePipelineVariable(configurationParameter.PipelineId, configurationParameter.AnalysisProgressVariableName, echoExpression);
                if (result != null)
                {
                    // Total work is the tree object count plus the ACL object count.
                    var analysisObjectCount = (long)result.TreeAnalysisObjectCount;
                    analysisObjectCount += (long)result.AclAnalysisObjectCount;
                    var processedObjectCount = (long)result.ProcessedTopDownScanObjectCount;
                    processedObjectCount += (long)result.ProcessedBottomUpScanObjectCount;
                    // The done count is capped at the total. For example, 100 tree plus 20 ACL
                    // objects gives 120, and 90 top-down plus 25 bottom-up plus 10 ACL processed
                    // gives 125, so the message shows 120 of 120.
                    taskPipelineStorage.SetExecutingTaskStatusMessage(
                        configurationParameter.PipelineId,
                        configurationParameter.PipelineTaskId,
                        160.ToLanguageString(
                            Math.Min(analysisObjectCount, processedObjectCount + (long)result.ProcessedAclObjectCount), analysisObjectCount, (object)result.TotalAnalysisResultCount, serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.ICurrentTime>().GetCurrentUtcTime()));
                }
            }

            var childrenTasks = new List<TaskConfigurationData>();
            // Children are only created when the result state is 1 and at least one next analysis
            // object is listed; otherwise an empty array is returned.
            if (resultValue.State == 1 && resultValue.NextAnalysisObjects.Length > 0)
            {
                var resourceStorage = serviceManager.GetFeature<IResourceStorage>();
                // Groups resource IDs by scan so that resources are read with one call per scan.
                // Repeated IDs within a scan stay in the list.
                Dictionary<int, List<int>> analysisObjects = new();
                foreach (NextAnalysisObjectData analysisObject in resultValue.NextAnalysisObjects)
                {
                    if (!analysisObjects.TryGetValue(analysisObject.ScanId, out var resourceIds))
                    {
                        resourceIds = new();
                        analysisObjects.Add(analysisObject.ScanId, resourceIds);
                    }
                    resourceIds.Add(analysisObject.ResourceId);
                }
                foreach (KeyValuePair<int, List<int>> analysisObject in analysisObjects)
                {
                    // Each listed resource is read, and then its direct children are read using
                    // the resource's own scan and resource IDs.
                    foreach (ResourceData analysisResource in resourceStorage.ReadResources(analysisObject.Key, analysisObject.Value.ToArray()))
                    {
                        foreach (var childResource in resourceStorage.ReadChildrenResources(analysisResource.ScanId, analysisResource.ResourceId))
                        {
                                // One child task is created per child resource. It copies the
                                // pipeline, analysis and analyzer settings from this task's
                                // parameter, uses the parameter's ScanId rather than the
                                // resource's, and sets the depth to the fixed value 4.
                                childrenTasks.Add(new TaskConfigurationData
                                {
                                    ContextId = taskConfiguration.ContextId,
                                    ParentTaskId = taskConfiguration.Id,
                                    Priority = taskConfiguration.Priority,
                                    SiteId = taskConfiguration.SiteId,
                                    ScheduledTime = now,
                                    TaskTypeId = "welvanix.analyzer.object",
                                    Parameter = new ObjectTreeAnalysisTaskParameter
                                    {
                                        PipelineId = configurationParameter.PipelineId,
                                        PipelineTaskId = configurationParameter.PipelineTaskId,
                                        AnalysisProgressVariableName = configurationParameter.AnalysisProgressVariableName,
                                        AnalysisId = configurationParameter.AnalysisId,
                                        ScanId = configurationParameter.ScanId,
                                        CurrentAnalysisDepth = 4,
                                        BottomUpAnalyzerIds = configurationParameter.BottomUpAnalyzerIds,
                                        TopDownAnalyzerIds = configurationParameter.TopDownAnalyzerIds,
                                        AnalyzerConfiguration = configurationParameter.AnalyzerConfiguration,
                                        AnalysisResource = childResource
                                    }
                                });
                        }
                    }
                }
            }

            // The array may be empty when there are no next objects or when none of the listed
            // resources has children.
            return childrenTasks.ToArray();
        }
        #endregion
    }
}
