/*
 * Prepares a modification and, if it has executable modify actions, inserts the tasks that execute
 * it into the running task pipeline. An OperationFailedException from preparation deletes the
 * modification and fails the task. A false preparation result fails the task but keeps the
 * modification. On success, the new tasks are calculated and the first one is made to wait on this
 * task. Tasks that already waited on this task are made to also wait on that first new task. The
 * modification is then scheduled, and both sets of tasks are written back to the pipeline. A
 * modification with no executable actions is deleted instead.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.interfaces.modification;
using System;
using System.Linq;
using System.Threading;
using welvanix.core.framework.constants.tasks;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.tasks.modification
{
    /// <summary>
    /// Prepares a modification task.
    /// </summary>
    public sealed class PrepareModificationTaskExecutorService : TaskExecutorService<welvanix.technologies.core.data.modification.PrepareModifyTaskParameter, welvanix.technologies.core.data.modification.ModifyTaskResult>
    {
        /// <summary>
        /// The injected current service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.environment.ICurrentTime currentTime = default;

        /// <summary>
        /// The injected task pipeline storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage taskPipelineStorage = default;

        /// <summary>
        /// The injected modification manager service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationManager modificationManager = default;

        /// <summary>
        /// The injected modification storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationStorage modificationStorage = default;

        /// <inheritdoc/>
        public override string TaskTypeId { get => "welvanix.modification.prepare"; }

        /// <inheritdoc/>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, welvanix.technologies.core.data.modification.PrepareModifyTaskParameter parameter, welvanix.technologies.core.data.modification.ModifyTaskResult previousValue, TaskResultData result, welvanix.technologies.core.data.modification.ModifyTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            var executableModifyActionCount = modificationStorage.GetModifyActionCount(parameter.ModificationId, false);

            LogInfo($"Prepare {executableModifyActionCount} modify actions from modification {parameter.ModificationId}");

            // This count decides the path: zero deletes the modification, and any positive count
            // goes through preparation.
            if (executableModifyActionCount > 0)
            {
                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusPrepareModificationExecution.ToLanguageString());

                bool preparationState;
                try
                {
                    // Preparation reports failure in two ways. It can throw an
                    // OperationFailedException, handled by the catch below, or return false,
                    // handled by the else branch further down.
                    preparationState = modificationManager.PrepareModification(parameter.ModificationId);
                    LogInfo($"Preparation for modification {parameter.ModificationId} succeeded");
                }
                catch (OperationFailedException ex)
                {
                    LogError(ex.Message);

                    // The modification is deleted before the task is marked failed, and the return
                    // skips all pipeline changes. Unlike the false-return branch, this one sets no
                    // status message and no error list.
                    modificationStorage.DeleteModification(parameter.ModificationId);

                    result.TaskState = TaskStates.Failed;
                    
                    return;
                }

                // Only this branch changes the pipeline definition. The false branch only reports
                // the failure.
                if (preparationState)
                {
                    /* add new modify tasks to exiting pipeline */
                    var newPipelineTasks = modificationManager.CalculateModificationPipelineTasks(parameter.ModificationId, 1300 /* normal priority */, parameter.PipelineId, parameter.SaveModificationDetails);
                    {
                        // Index 0 is treated as the entry task of the new chain, so the calculated
                        // list must hold at least one task. Adding this task's id to its
                        // FinishedTaskIds makes it wait until the preparation task has finished.
                        var startCreateModificationTask = newPipelineTasks[0];
                        startCreateModificationTask.FinishedTaskIds = startCreateModificationTask.FinishedTaskIds.Add(parameter.PipelineTaskId);
                    }

                    /* prepare post pipeline start task */
                    taskPipelineStorage.AddTaskPipelineType(parameter.PipelineId, 2 /* modification pipeline */);
                    // This is read before AddOrUpdateTaskPipelineTasks, so it finds only the tasks
                    // that followed this preparation task before the splice, not the new entry
                    // task.
                    var postPipelineTasks = taskPipelineStorage.GetPipelineDefinition(parameter.PipelineId).Tasks.Where(t => t.FinishedTaskIds.Contains(parameter.PipelineTaskId, StringComparer.Ordinal)).ToArray();
                    foreach (var postPipelineTask in postPipelineTasks)
                    {
                        // Example: with prepare task A followed by B, the new entry task N0 waits
                        // on A, and B now waits on both A and N0. Work that followed the
                        // preparation therefore also waits for the modification chain to start.
                        postPipelineTask.FinishedTaskIds = postPipelineTask.FinishedTaskIds.Add(newPipelineTasks[0].TaskId);
                    }

                    /* schedule modification execution */
                    modificationStorage.ScheduleModification(parameter.ModificationId, parameter.UserId, parameter.ModificationComment, currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromMinutes(1)), parameter.PipelineId);

                    // The new tasks and the changed follow-up tasks are written in one call, after
                    // the modification has been scheduled.
                    taskPipelineStorage.AddOrUpdateTaskPipelineTasks(parameter.PipelineId, newPipelineTasks.Union(postPipelineTasks).ToArray());

                    taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusPrepareModificationFinished.ToLanguageString());
                    result.TaskState = TaskStates.Succeeded;
                }
                else
                {
                    // The same localized text is used as the status message and as the single task
                    // error. The modification is not deleted in this case.
                    taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusPrepareModificationFailed.ToLanguageString());

                    result.Errors = new[] { TechnologyLanguageStringResourceService.TechnologyAllStatusPrepareModificationFailed.ToLanguageString() };

                    result.TaskState = TaskStates.Failed;
                }
            }
            else
            {
                // With no executable actions the modification is deleted and the status reads
                // finished. Unlike the other paths, this branch does not assign result.TaskState.
                modificationStorage.DeleteModification(parameter.ModificationId);

                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusPrepareModificationFinished.ToLanguageString());
            }
        }
    }
}
