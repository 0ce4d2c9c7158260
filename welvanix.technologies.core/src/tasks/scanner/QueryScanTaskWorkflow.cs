using welvanix.core.framework.attributes;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.scan;
using System;
using System.Collections.Generic;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.scanner
{
    /// <summary>
    /// Creates child tasks to process the query result, up to a given chunk size.
    /// </summary>
    public sealed class QueryScanTaskWorkflow : TaskWorkflowBase<QueryScanTaskParameter, QueryScanTaskResult>
    {
        /// <summary>
        /// Once the query has finished, starts MaxSiteTaskEngineCount resource scan workers for the
        /// entry point. It starts none if the query has not finished or the count is 0 or less.
        /// </summary>
        protected override TaskConfigurationData[] GetChildrenTasks(ServiceManager serviceManager,
            TaskConfigurationData taskConfiguration, QueryScanTaskParameter configurationParameter,
            TaskResultData taskResult, QueryScanTaskResult resultValue)
        {
            var subTasks = new List<TaskConfigurationData>();
            // Failed or canceled queries produce no children.
            if (taskResult.TaskState == TaskStates.Succeeded)
            {
                //  NOTE: We must make sure that it is longer ago and not current time, because otherwise we could not
                //        discern between the current resource set and the old ones being processed just now...
                DateTime compareAge = 
                    serviceManager.GetFeature<ICurrentTime>().GetCurrentUtcTime().Subtract(TimeSpan.FromSeconds(1))
                        .Subtract(TimeSpan.FromSeconds(1));

                // Storage used to count the scan tasks started for this scan and entry point.
                var scanStorage = serviceManager.GetFeature<IResourceScanStorage>();
                var maxSiteTaskEngineCount = configurationParameter.EntryPoint.ScanConfiguration.MaxSiteTaskEngineCount;
                //  NOTE: For find root resources we assume, that any number of resources can be housed at any
                //        given system entry point, if it makes sense for the system. This means that the manager should
                //        be able to handle several instances of an 'unreachable' exception. This could happen if we detected
                //        a different device than the erxpected one at the end of the configured URI...
                for (int i = 0; i < maxSiteTaskEngineCount; i++)
                {
                    // All workers get identical parameters and share the resources enqueued by the
                    // query, so the count sets the parallelism rather than splitting the work.
                    subTasks.Add(new TaskConfigurationData
                    {
                        ContextId = taskConfiguration.ContextId,
                        ParentTaskId = taskConfiguration.Id,
                        Priority = taskConfiguration.Priority,
                        ScheduledTime = compareAge,
                        SiteId = configurationParameter.EntryPoint.SiteId,
                        TaskTypeId = "welvanix.scanner.resource",
                        Parameter = new ResourceScanTaskParameter
                        {
                            PipelineId = configurationParameter.PipelineId,
                            PipelineTaskId = configurationParameter.PipelineTaskId,
                            MaxTaskExecutionSeconds = 5,
                            ScanId = configurationParameter.ScanId,
                            ResourceIdOffset = 0,  //  NOTE: Can't use this any more, because of several instances per site and multi-tenancy...
                            EntryPoint = configurationParameter.EntryPoint
                        }
                    });
                    // Incremented once per child created, so the stored count matches the number
                    // of workers started.
                    scanStorage.IncrementScanTaskCount(configurationParameter.ScanId, taskConfiguration.SiteId,
                        configurationParameter.EntryPoint.Id);
                }
            }

            return subTasks.ToArray();
        }
    }
}
