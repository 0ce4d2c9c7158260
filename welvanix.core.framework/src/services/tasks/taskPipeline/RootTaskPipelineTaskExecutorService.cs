/*
 * Runs the root step of a task pipeline in two calls, told apart by whether a previous value is
 * present. The first call logs the start message and reports Executing. The second logs the finish
 * message and reports Failed or Succeeded.
 */
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using System;
using System.Threading;

namespace welvanix.core.framework.services.tasks.taskPipeline
{
    public sealed class RootTaskPipelineTaskExecutorService
        : TaskExecutorService<TaskPipelineTaskParameter, Object>
    {
        public override String TaskTypeId
        {
            get => "welvanix.taskPipeline.root";
        }

        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, Object? previousValue, TaskResultData result, Object? resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            if (previousValue == null)
            {
                // START
                if (!String.IsNullOrEmpty(parameter.NextPipelineTaskStartLogMessage))
                    LogInfo($"#{parameter.TaskPipelineId}# {parameter.NextPipelineTaskStartLogMessage}");
                else
                    LogInfo($"#{parameter.TaskPipelineId}# Starting pipeline");

                // Executing is the state TaskPipelineTaskWorkflow.GetChildrenTasks checks before
                // it hands out NextPipelineTask as a child.
                result.TaskState = TaskStates.Executing;
                return;
            }

            // FINISH
            if (!String.IsNullOrEmpty(parameter.NextPipelineTaskFinishLogMessage))
                LogInfo($"#{parameter.TaskPipelineId}# {parameter.NextPipelineTaskFinishLogMessage}");
            else
                LogInfo($"#{parameter.TaskPipelineId}# Pipeline finished");

            // WaitOne(0) checks the cancel event without blocking. If the event is set at this
            // moment, the step is Failed.
            result.TaskState = cancelContextEvent.WaitOne(0) ? TaskStates.Failed : TaskStates.Succeeded;
        }
    }
}
