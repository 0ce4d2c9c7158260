/*
 * Reacts to lifecycle events of pipeline tasks: each hook calls the base handler first, then logs
 * the pipeline id and pipeline task id at debug level. Only a failure does more. It logs a warning
 * with the finish message, or a default abort text, and hands the failed task to the pipeline
 * storage, which TaskPipelineTaskWorkflow reads back when it chooses the next tasks.
 */
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    /// <summary>
    /// Handles lifecycle events for tasks of type "welvanix.taskPipeline", the same id used by the
    /// pipeline executor and workflow.
    /// </summary>
    public sealed class TaskPipelineTaskEventHandlerService
         : TaskEventHandlerBaseService<TaskPipelineTaskParameter>
    {
        /// <summary>
        /// Filled at the Activate run level; OnTaskFailed is its only user here.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private ITaskPipelineStorage taskPipelineStorage;

        #region Properties

        public override String TaskTypeId
        {
            get => "welvanix.taskPipeline";
        }

        #endregion Properties

        #region Methods

        protected override void OnTaskSaving(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskSaving(taskConfiguration, parameter);
            LogDebug($"OnTaskSaving({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
        }

        protected override void OnTaskExecuting(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskExecuting(taskConfiguration, parameter);
            LogDebug($"OnTaskExecuting({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
        }

        protected override void OnTaskPaused(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskPaused(taskConfiguration, parameter);
            LogDebug($"OnTaskPaused({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
        }

        protected override void OnTaskSucceeded(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskSucceeded(taskConfiguration, parameter);
            LogDebug($"OnTaskSucceeded({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
        }

        protected override void OnTaskFailed(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskFailed(taskConfiguration, parameter);
            LogDebug($"OnTaskFailed({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
            // NextPipelineTaskFinishLogMessage wins whenever it is not null, so an empty string is
            // logged as is instead of the default text.
            LogWarning($"Task Pipeline", parameter.NextPipelineTaskFinishLogMessage ?? $"#{parameter.TaskPipelineId}# Aborting failed pipeline");

            // Passes the pipeline id, pipeline task id and the failed task's configuration to
            // AddFinishedTaskPipelineTask. The workflow's dependency and completion checks read
            // FinishedTaskIds and IsFailed from this same storage.
            taskPipelineStorage.AddFinishedTaskPipelineTask(parameter.TaskPipelineId, parameter.NextPipelineTaskId, taskConfiguration);
        }

        protected override void OnTaskDeleted(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, int taskState)
        {
            base.OnTaskDeleted(taskConfiguration, parameter, taskState);
            LogDebug($"OnTaskDeleted({parameter.TaskPipelineId}, {parameter.NextPipelineTaskId})");
        }

        #endregion Methods
    }
}
