/*
 * Runs each pipeline step task in two passes. The first pass, with no previous value, only logs
 * the start and sets Executing, which TaskPipelineTaskWorkflow.GetChildrenTasks checks before it
 * launches the step's configured child task in the pipeline's context. A later pass logs the
 * finish and reads the child configurations stored under this task's id. It then records the step
 * as finished in pipeline storage and broadcasts a status change. Finally it sets Failed or
 * Succeeded from the cancel event and marks the task for removal.
 */
using System;
using System.Linq;
using System.Threading;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskEngine;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    public sealed class TaskPipelineTaskExecutorService
         : TaskExecutorService<TaskPipelineTaskParameter, Object>
    {
        [InjectedService(RunLevel.Activate)]
        private ITaskConfigurationStorage taskConfigurationStorage;
        [InjectedService(RunLevel.Activate)]
        private ITaskPipelineStorage taskPipelineStorage;
        [InjectedService(RunLevel.Activate)]
        private INotification notification;

        #region Properties

        public override String TaskTypeId
        {
            get => "welvanix.taskPipeline";
        }

        #endregion Properties

        #region Methods

        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, Object? previousValue, TaskResultData result, Object? resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            // A null previous value marks the first pass, before the child task runs; later passes
            // record the finish.
            if (previousValue == null)
            {
                // START
                if (!String.IsNullOrEmpty(parameter.NextPipelineTaskStartLogMessage))
                    LogInfo($"#{parameter.TaskPipelineId}# {parameter.NextPipelineTaskStartLogMessage}");
                else if (!String.IsNullOrEmpty(parameter.NextPipelineTaskId))
                    LogInfo($"#{parameter.TaskPipelineId}# Starting task pipeline task {parameter.NextPipelineTaskId}");

                // Nothing else happens on this pass; the child task is started by the workflow,
                // and only while the state is Executing and a next pipeline task is set.
                result.TaskState = TaskStates.Executing;
                return;
            }

            // FINISH
            if (!String.IsNullOrEmpty(parameter.NextPipelineTaskFinishLogMessage))
                LogInfo($"#{parameter.TaskPipelineId}# {parameter.NextPipelineTaskFinishLogMessage}");
            else if (!String.IsNullOrEmpty(parameter.NextPipelineTaskId))
                LogInfo($"#{parameter.TaskPipelineId}# Pipeline task {parameter.NextPipelineTaskId} finished");

            // Stays null when the read below throws, so the finished record then carries no
            // configuration.
            TaskConfigurationData[]? childrenConfigurations = null;

            // A failed read of the child tasks is only logged, so the task is still recorded as
            // finished, with no child configuration attached.
            try
            {
                childrenConfigurations = taskConfigurationStorage.GetChildTaskConfigurations(taskConfiguration.Id);
                LogDebug($"ExecuteTask: NextPipelineTaskId = {parameter.NextPipelineTaskId}, childrenConfigurations.Length = {childrenConfigurations.Length}");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the pass goes on to record the finish
                // and set the result.
                LogWarning($"Failed to read children results: {ex.Message}");
            }

            // The pipeline's set-up task has no next task id, so it records nothing and sends no
            // status change.
            if (!String.IsNullOrEmpty(parameter.NextPipelineTaskId))
            {
                taskPipelineStorage.AddFinishedTaskPipelineTask(
                    parameter.TaskPipelineId,
                    parameter.NextPipelineTaskId,
                    childrenConfigurations?.FirstOrDefault()
                );
                // The broadcast carries only the pipeline id, not the finished task or its result.
                notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineStatusChanged", parameter.TaskPipelineId);
            }

            // WaitOne(0) polls without blocking, so a context cancelled by the time this pass runs
            // ends the step as Failed even if its child task completed.
            result.TaskState = cancelContextEvent.WaitOne(0) ? TaskStates.Failed : TaskStates.Succeeded;
            // Finished pipeline tasks are removed once their result is set.
            result.RemoveThisTasks = true;
        }
        #endregion Methods
    }
}
