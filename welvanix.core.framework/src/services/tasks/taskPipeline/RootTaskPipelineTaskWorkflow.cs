/*
 * Decides what follows a root pipeline task. On success it emits one child of type
 * "welvanix.taskPipeline" that carries the same parameter and copies the context, notify message,
 * priority, site and scheduled time. On any other state it emits no children. When the root task
 * is rescheduled, the copy gets a fresh pipeline id, is marked as not yet created, and takes the
 * reschedule time as its schedule start.
 */
using System;

using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;

using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services.tasks.taskScheduler;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    /// <summary>
    /// Root task pipeline task workflow
    /// </summary>
    public sealed class RootTaskPipelineTaskWorkflow : TaskWorkflowBase<TaskPipelineTaskParameter, TaskPipelineTaskResult>
    {        
        /// <see cref="TaskWorkflowBase{TParameter,TResult}.GetChildrenTasks"/>
        protected override TaskConfigurationData[] GetChildrenTasks(ServiceManager serviceManager, TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter configurationParameter, TaskResultData taskResult, TaskPipelineTaskResult resultValue)
        {
            // Only Succeeded starts the pipeline; a root task that failed or ended in any other
            // state produces no children.
            if (taskResult.TaskState == TaskStates.Succeeded)
            {
                // Start task pipeline
                serviceManager.GetFeature<ILogger>().Debug("TaskPipelineTaskWorkflow", "Starting task pipeline: " + serviceManager.GetFeature<ILanguageStrings>().GetLanguageString(configurationParameter.Definition.Name, System.Globalization.CultureInfo.CurrentCulture));

                return new TaskConfigurationData[]
                {
                    new TaskConfigurationData
                    {
                        // The child reuses the root's parameter object, so it carries the root's
                        // pipeline id and definition, and its ContextId is copied from the root.
                        TaskTypeId = "welvanix.taskPipeline",
                        ContextId = taskConfiguration.ContextId,
                        Parameter = configurationParameter,
                        FinishedNotifyMessage = taskConfiguration.FinishedNotifyMessage,
                        Priority = taskConfiguration.Priority,
                        SiteId = taskConfiguration.SiteId,
                        ScheduledTime = taskConfiguration.ScheduledTime
                   }
                };
            }
            else
           {
                return Array.Empty<TaskConfigurationData>();
            }
        }

        /// <see cref="TaskWorkflowBase{TParameter, TResult}.AdaptRescheduledTaskConfiguration(TaskConfigurationData)"/>
        protected override TaskConfigurationData AdaptRescheduledTaskConfiguration(TaskConfigurationData taskConfiguration)
        {
            var result = base.AdaptRescheduledTaskConfiguration(taskConfiguration);

            // A parameter of any other type throws InvalidCastException here.
            var parameter = (TaskPipelineTaskParameter)result.Parameter;
            
            // A new pipeline id and a cleared created flag give each rescheduled run its own
            // pipeline identity, separate from the previous run's.
            parameter.TaskPipelineId = Guid.NewGuid();
            parameter.IsTaskPipelineCreated = false;
            // The schedule start comes from the incoming configuration's ScheduledTime.
            parameter.TaskSchedule.StartUtcTime = taskConfiguration.ScheduledTime;

            // Keeps ContextId equal to the new pipeline id, which GetChildrenTasks later copies
            // into the child task.
            result.ContextId = parameter.TaskPipelineId;

            return result;
        }
    }
}
