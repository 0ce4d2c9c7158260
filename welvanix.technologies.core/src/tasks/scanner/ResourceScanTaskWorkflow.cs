/*
 * Decides which resource scan tasks follow a finished resource scan task. It caps concurrent tasks
 * at the entry point's MaxSiteTaskEngineCount, using per-scan, per-site, per-entry-point counters
 * kept in IResourceScanStorage. If the site has no unprocessed resources, GetNextTasks gives back
 * the finishing task's counter slot and queues nothing. Otherwise it queues tasks for the same
 * site up to the cap and trims any excess count. It then queues tasks for each additional site
 * reported in the result, incrementing that site's counter once per queued task.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed class ResourceScanTaskWorkflow : TaskWorkflowBase<ResourceScanTaskParameter, ResourceScanTaskResult>
    {
        /// <summary>
        /// Every returned task reuses the finishing task's context, parent and priority, and is
        /// scheduled one second before the current time, so it is already due. An empty array means
        /// no follow-up work for this entry point.
        /// </summary>
        protected override TaskConfigurationData[] GetNextTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, ResourceScanTaskParameter parameter, TaskResultData taskResult, ResourceScanTaskResult resultValue)
        {
            // subtract one second to make sure that new scan tasks are scheduled whilst time running
            var delay = serviceManager.GetFeature<ICurrentTime>(true).GetCurrentUtcTime().Subtract(TimeSpan.FromSeconds(1.0));
            var resourceScanStorage = serviceManager.GetFeature<IResourceScanStorage>(true);
            var siteId = parameter.EntryPoint.SiteId;
            var repeatParentTasks = new List<TaskConfigurationData>();
            // Read before the early-return check so the loop below starts from the current count;
            // inside the loop it is replaced by the value each increment returns.
            var scanTaskCount = resourceScanStorage.GetScanTaskCount(parameter.ScanId, siteId, parameter.EntryPoint.Id);
            if (resourceScanStorage.GetUnprocessedScanResourceCount(parameter.ScanId, siteId, parameter.EntryPoint.Id, 120) <= 0)
            {
                // decrement only scan task count, but no new child created
                resourceScanStorage.DecrementScanTaskCount(parameter.ScanId, siteId, parameter.EntryPoint.Id);
                return Array.Empty<TaskConfigurationData>();
            }

            // always add at least one parent task to process the notprocessed resource in meantime of negotiating with the site
            var addAtLeastOneTask = true;
            var random = new Random(Environment.TickCount);
            // The first pass adds a task without incrementing, keeping the count already held;
            // each later pass adds a task and then increments. Example: cap 3 and count 1 give one
            // task on the first pass, then increments to 2 and to 3, so three tasks in total. With
            // the count already at or above the cap, exactly one task is added.
            while (addAtLeastOneTask || parameter.EntryPoint.ScanConfiguration.MaxSiteTaskEngineCount > scanTaskCount)
            {
                repeatParentTasks.Add(new TaskConfigurationData
                {
                    ContextId = taskConfiguration.ContextId,
                    ParentTaskId = taskConfiguration.ParentTaskId,
                    Priority = taskConfiguration.Priority,
                    SiteId = siteId,
                    ScheduledTime = delay,
                    TaskTypeId = "welvanix.scanner.resource",
                    Parameter = new ResourceScanTaskParameter
                    {
                        PipelineId = parameter.PipelineId,
                        PipelineTaskId = parameter.PipelineTaskId,
                        MaxTaskExecutionSeconds = 30 + random.Next(11), // limit execution time of each scanner task to max 30-40 seconds to prevent a single site to be overloaded
                        ScanId = parameter.ScanId,
                        EntryPoint = parameter.EntryPoint,
                        AnalyzerConfiguration = parameter.AnalyzerConfiguration
                    }
                });

                if (!addAtLeastOneTask)
                {
                    scanTaskCount = resourceScanStorage.IncrementScanTaskCount(parameter.ScanId, siteId, parameter.EntryPoint.Id);
                }

                addAtLeastOneTask = false;
            }

            // if there a more scan tasks than allowed, decrement now many times needed
            for (var count = 0; count < scanTaskCount - parameter.EntryPoint.ScanConfiguration.MaxSiteTaskEngineCount; count++)
            {
                resourceScanStorage.DecrementScanTaskCount(parameter.ScanId, siteId, parameter.EntryPoint.Id);
            }

            // check if there are other sites to scan 
            if (resultValue?.AdditionalSiteIds != null)
            {
                foreach (var additionalSiteId in resultValue.AdditionalSiteIds)
                {
                    // Queues up to the cap of tasks per additional site, stopping at the first
                    // check that finds no unprocessed resources. Each task gets a 5 second
                    // execution limit, leaves AnalyzerConfiguration unset, and increments that
                    // site's counter.
                    for (var count = 0; count < parameter.EntryPoint.ScanConfiguration.MaxSiteTaskEngineCount; count++)
                    {
                        if (resourceScanStorage.GetUnprocessedScanResourceCount(parameter.ScanId, additionalSiteId, parameter.EntryPoint.Id, 120) <= 0)
                        {
                            break;
                        }

                        repeatParentTasks.Add(new TaskConfigurationData
                        {
                            ContextId = taskConfiguration.ContextId,
                            ParentTaskId = taskConfiguration.ParentTaskId,
                            Priority = taskConfiguration.Priority,
                            SiteId = additionalSiteId,
                            ScheduledTime = delay,
                            TaskTypeId = "welvanix.scanner.resource",
                            Parameter = new ResourceScanTaskParameter
                            {
                                PipelineId = parameter.PipelineId,
                                PipelineTaskId = parameter.PipelineTaskId,
                                MaxTaskExecutionSeconds = 5,
                                ScanId = parameter.ScanId,
                                EntryPoint = parameter.EntryPoint
                            }
                        });

                        resourceScanStorage.IncrementScanTaskCount(parameter.ScanId, additionalSiteId, parameter.EntryPoint.Id);
                    }
                }
            }

            return repeatParentTasks.ToArray();
        }
    }
}
