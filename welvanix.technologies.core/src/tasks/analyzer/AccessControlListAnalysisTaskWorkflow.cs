/*
 * Splits access-control-list analysis into consecutive batches. When a batch task finishes,
 * GetNextTasks decides from its parameter whether one more task of type welvanix.analyzer.acl must
 * follow, and if so schedules it for the next window of ACL ids.
 */
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.technologies.core.data.analyzer;
using System;

namespace welvanix.technologies.core.tasks.analyzer
{
    public sealed class AccessControlListAnalysisTaskWorkflow : TaskWorkflowBase<AccessControlListAnalysisTaskParameter, AccessControlListAnalysisTaskResult>
    {
        /// <summary>
        /// Returns at most one follow-up task. Each task schedules only its direct successor, so
        /// the batches run as a chain rather than all at once.
        /// </summary>
        protected override TaskConfigurationData[] GetNextTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, AccessControlListAnalysisTaskParameter parameter, TaskResultData taskResult, AccessControlListAnalysisTaskResult resultValue)
        {
            TaskConfigurationData[] nextTasks;
            // Moves the window forward by AclIdCount until it reaches TotalAclCount. Example: with
            // count 100 and total 250, tasks start at 0, 100 and 200; the task at 200 computes
            // 300, which is not below 250, so it schedules nothing.
            if (parameter.FirstAclIdIndex + parameter.AclIdCount < parameter.TotalAclCount)
            {
                nextTasks = new TaskConfigurationData[]
                    {
                        new TaskConfigurationData
                        {
                            // The successor keeps this task's context, priority, scheduled time
                            // and site, and records this task as its parent. Every parameter field
                            // except FirstAclIdIndex is copied unchanged.
                            ContextId = taskConfiguration.ContextId,
                            ParentTaskId = taskConfiguration.Id,
                            Priority = taskConfiguration.Priority,
                            ScheduledTime = taskConfiguration.ScheduledTime,
                            SiteId = taskConfiguration.SiteId,
                            TaskTypeId = "welvanix.analyzer.acl",
                            Parameter = new AccessControlListAnalysisTaskParameter
                            {
                                PipelineId = parameter.PipelineId,
                                PipelineTaskId = parameter.PipelineTaskId,
                                ScanId = parameter.ScanId,
                                AnalysisId = parameter.AnalysisId,
                                FirstAclIdIndex = parameter.FirstAclIdIndex + parameter.AclIdCount,
                                AclIdCount = parameter.AclIdCount,
                                TotalAclCount = parameter.TotalAclCount,
                                AnalysisProgressVariableName = parameter.AnalysisProgressVariableName,
                                AclAnalyzerIds = parameter.AclAnalyzerIds,
                                AnalyzerConfiguration = parameter.AnalyzerConfiguration
                            }
                        }
                    };
            }
            else
            {
                // An empty array means the chain ends with this batch.
                nextTasks = Array.Empty<TaskConfigurationData>();
            }
            return nextTasks;
        }
    }
}
