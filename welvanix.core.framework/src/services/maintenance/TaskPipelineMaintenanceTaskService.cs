/*
 * Deletes failed task pipelines whose run ended more than a configured number of days ago, once a
 * day at a configured local hour, through the base class's batch helper with its time budget and
 * per-item logging.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.maintenance;

namespace welvanix.core.framework.services.maintenance
{
    public sealed class TaskPipelineMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private ITaskPipelineStorage taskPipelineStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveOutdatedData;
        /// <summary>
        /// Clamped to 0 to 23, and falls back to 0 while the configuration is not yet injected, so
        /// UtcExecutionHour always gets a valid hour.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.taskPipeline.localTimeExecutionHour", 0) ?? 0));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.taskPipeline.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            var maxAgeDays = applicationConfiguration.GetValue<int>("maintenance.storage.taskPipeline.maxAgeDays", 10);
            var oldestAllowedTime = currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromDays(maxAgeDays));
            // A pipeline's end time is its start plus its execution seconds; with the default of
            // 10 days, a failed pipeline that ended 11 days ago is deleted and one that ended 9
            // days ago is kept. Only Failed pipelines are selected, and ToArray takes the whole
            // list before the first deletion.
            var pipelinesToDelete = taskPipelineStorage.GetTaskPipelineExecutionStatusList().Where(pipeline => pipeline.ExecutionState == ExecutionStates.Failed &&
                pipeline.StartTime.AddSeconds(pipeline.ExecutionSeconds) < oldestAllowedTime).ToArray();
            ExecuteMaintenanceTasks(pipelinesToDelete, "maintenance.storage.taskPipeline",
                (count) => $"Deleting {count} task pipeline(s) ...",
                (pipeline, exception) => $"Failed to delete task pipeline ({pipeline.TaskPipelineId}): {exception}",
                (count) => $"{count} task pipeline(s) deleted",
                (pipeline) => taskPipelineStorage.DeleteTaskPipeline(pipeline.TaskPipelineId));
        }
    }
}
