/*
 * Handles events for tasks of type "welvanix.taskPipeline.root". When such a task fails, it logs a
 * warning and stores the failed task as a finished pipeline task in the pipeline storage.
 */
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;

using welvanix.core.framework.data.tasks;

using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    /// <summary>
    /// Root task pipeline task event handler service.
    /// </summary>
    public sealed class RootTaskPipelineTaskEventHandlerService : TaskEventHandlerBaseService<TaskPipelineTaskParameter>
    {
        [InjectedService(RunLevel.Activate)]
        private ITaskPipelineStorage taskPipelineStorage;

        /// <see cref="ITaskEventHandler.TaskTypeId"/>
        public override string TaskTypeId
        {
            get
            {
                return "welvanix.taskPipeline.root";
            }
        }

        /// <see cref="TaskEventHandlerBaseService{TParameter}.OnTaskFailed"/>
        protected override void OnTaskFailed(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
        {
            base.OnTaskFailed(taskConfiguration, parameter);

            // Uses the parameter's own finish message when it is set; otherwise it falls back to a
            // default that names the pipeline id.
            LogWarning(parameter.NextPipelineTaskFinishLogMessage ?? String.Format("#{0}# Aborting failed pipeline", parameter.TaskPipelineId));

            // The failure is filed under the pipeline id and the id of the next pipeline task,
            // together with the failed task's configuration.
            taskPipelineStorage.AddFinishedTaskPipelineTask(parameter.TaskPipelineId, parameter.NextPipelineTaskId, taskConfiguration);
        }
    }
}
