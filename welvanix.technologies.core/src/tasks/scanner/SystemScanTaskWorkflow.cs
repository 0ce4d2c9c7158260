/*
 * Builds the child tasks for a system scan after the executor's creating run has set ScanId,
 * AnalysisId and ResourceIdOffset and paused. Each requested relative entry point is matched to
 * its stored system entry point and technology connector. A query-style URI becomes one query scan
 * task. Any other entry point gets its root resource queued in scan storage, a resource scan task,
 * and a task count added to the scan. When the parameter asks for it, file-system entry points
 * carry their own scan and storage depths on copies that are not shared.
 */
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.constants;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed class SystemScanTaskWorkflow : TaskWorkflowBase<SystemScanTaskParameter, SystemScanTaskResult>
    {
        /// <summary>
        /// Returns the tasks to schedule under this task; the array is empty unless the task is in
        /// the Paused state.
        /// </summary>
        protected override TaskConfigurationData[] GetChildrenTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, SystemScanTaskParameter configurationParameter, TaskResultData taskResult, SystemScanTaskResult resultValue)
        {
            var childTasks = new List<TaskConfigurationData>();

            // Child tasks are created only after the creating run paused; the closing run returns
            // none.
            if (taskResult.TaskState == TaskStates.Paused)
            {
                var technologyConnectorService = serviceManager.GetFeature<ITechnologyConnectorRegistry>(true);
                var systemStorage = serviceManager.GetFeature<ISystemStorage>(true);
                var resourceScanStorage = serviceManager.GetFeature<IResourceScanStorage>(true);

                // Entry points are loaded once per distinct id, keyed by id for the loop below.
                var systemEntryPoints = systemStorage.GetSystemEntryPoints(configurationParameter.RelativeSystemEntryPoints.Distinct(new RelativeSystemEntryPointEqualityComparer()).Select(rsep => rsep.SystemEntryPointId).Distinct().ToArray()).Select(sep => 
                {
                    // Only file-system entry points are changed, and only when
                    // OverwriteFileSystemScanDepth is set; every other entry point is passed
                    // through unchanged.
                    if (configurationParameter.OverwriteFileSystemScanDepth && sep.TechnologyId == (int)TechnologyIds.FileSystem)
                    {
                        // clone to really ensure not changing the cache version
                        sep = serviceManager.GetFeature<IClone>(true).CloneObject(sep);
                        // Both depths come from the task parameter and replace the values on the
                        // clone, so only this scan's children see them.
                        sep.ScanConfiguration.MaxDifferencesDepth = configurationParameter.FileSystemScanDepth;
                        sep.ScanConfiguration.MaxFullStoringDepth = configurationParameter.FileSystemStorageDepth;
                    }

                    return sep;
                })
                .ToDictionary(sep => sep.Id, sep => sep);

                // Taken one second before the current UTC time; it serves only as the base for
                // delay2.
                var delay = serviceManager.GetFeature<ICurrentTime>(true).GetCurrentUtcTime().Subtract(System.TimeSpan.FromSeconds(1.0));
                // Children are dated two seconds back, one second earlier than the resource scan
                // follow-ups.
                var delay2 = delay.Subtract(System.TimeSpan.FromSeconds(1.0));

                // Walks the requested list in its given order, so each child gets the RelativeUri,
                // RootResourceId and Depth of its own request while sharing the loaded entry
                // point.
                foreach (var entryPointAux in configurationParameter.RelativeSystemEntryPoints)
                {
                    // When the id is missing, sep stays null, and the warning below uses that to
                    // pick its message.
                    if (systemEntryPoints.TryGetValue(entryPointAux.SystemEntryPointId, out var sep))
                    {
                        var technologyConnector = technologyConnectorService.GetTechnologyConnector(sep.TechnologyId);
                        if (technologyConnector != null)
                        {
                            if (sep.Uri.StartsWith("query://", System.StringComparison.OrdinalIgnoreCase) && sep.Uri.Contains('?'))
                            {
                                var query = sep.Uri.Split('?');
                                var rootPath = query[0].Substring(8);
                                var filter = query[1];

                                // A query child gets no queued root resource and adds nothing to
                                // the scan's task count, unlike the resource children below.
                                childTasks.Add(new TaskConfigurationData
                                {
                                    ContextId = taskConfiguration.ContextId,
                                    ParentTaskId = taskConfiguration.Id,
                                    Priority = taskConfiguration.Priority,
                                    ScheduledTime = delay2,
                                    SiteId = sep.SiteId,
                                    TaskTypeId = "welvanix.scanner.query",
                                    Parameter = new QueryScanTaskParameter
                                    {
                                        PipelineId = configurationParameter.PipelineId,
                                        PipelineTaskId = configurationParameter.PipelineTaskId,
                                        ScanId = resultValue.ScanId,
                                        SearchRootPath = rootPath,
                                        SearchFilter = filter,
                                        EntryPoint = systemEntryPoints[entryPointAux.SystemEntryPointId]
                                    }
                                });

                                // Skips the warning at the end of the loop, which is reached only
                                // when no task was created.
                                continue;
                            }

                            // The root resource is queued before its task, so the first resource
                            // scan task finds work.
                            resourceScanStorage.EnqueueUnprocessedScanResources(resultValue.ScanId, sep.Id, [new ScanResourceData
                            {
                                // The root carries ParentResourceId 0 and IsFolder true. Its URI
                                // joins the entry point URI and the relative URI through the
                                // connector, which is the same join the executor uses for the
                                // finished status message.
                                SiteId = sep.SiteId,
                                IsFolder = true,
                                ResourceId = entryPointAux.RootResourceId,
                                ParentResourceId = 0,
                                Uri = technologyConnector.ConfigurationConnector.CombineUri(sep.Uri, entryPointAux.RelativeUri),
                                Depth = entryPointAux.Depth
                            }]);

                            // ResourceIdOffset passes on the offset from the creating run, which
                            // is the original scan's highest resource id in NewResource mode.
                            // MaxTaskExecutionSeconds is fixed at 5 here.
                            childTasks.Add(new TaskConfigurationData
                            {
                                ContextId = taskConfiguration.ContextId,
                                ParentTaskId = taskConfiguration.Id,
                                Priority = taskConfiguration.Priority,
                                ScheduledTime = delay2,
                                SiteId = sep.SiteId,
                                TaskTypeId = "welvanix.scanner.resource",
                                Parameter = new ResourceScanTaskParameter
                                {
                                    PipelineId = configurationParameter.PipelineId,
                                    PipelineTaskId = configurationParameter.PipelineTaskId,
                                    MaxTaskExecutionSeconds = 5,
                                    ScanId = resultValue.ScanId,
                                    ResourceIdOffset = resultValue.ResourceIdOffset,
                                    EntryPoint = systemEntryPoints[entryPointAux.SystemEntryPointId],
                                    AnalyzerConfiguration = configurationParameter.AnalyzerConfiguration
                                }
                            });

                            // This count uses the parent task's SiteId, while the child runs on
                            // sep.SiteId.
                            resourceScanStorage.IncrementScanTaskCount(resultValue.ScanId, taskConfiguration.SiteId, systemEntryPoints[entryPointAux.SystemEntryPointId].Id);

                            // Like the query branch, this leaves the iteration before the warning.
                            continue;
                        }
                    }

                    // Entry points with no stored entry point or no connector are logged and
                    // skipped, not failed.
                    serviceManager.GetFeature<ILogger>(true).Warning(GetType().Name, sep == null ? $"Failed to find system entry point (Id = {entryPointAux.SystemEntryPointId})" : $"Failed to find technology connector (Id = {sep.TechnologyId})");
                }
            }

            // The list holds at most one task for each requested entry point.
            return childTasks.ToArray();
        }
    }
}
