using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.interfaces.modification;
using System.Threading;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.modification
{
    /// <summary>
    /// Finishes a modification task.
    /// </summary>
    public sealed class FinishModificationTaskExecutorService : TaskExecutorService<ModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// The injected modification storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationStorage modificationStorage = default;

        /// <summary>
        /// The injected documentation storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.documentation.IDocumentationWriteStorage documentationWriteStorage = default;

        /// <summary>
        /// The injected documentation storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.documentation.IDocumentationReadStorage documentationReadStorage = default;

        /// <summary>
        /// The injected task pipeline storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage taskPipelineStorage = default;

        /// <summary>
        /// The injected analysis result storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.analysis.IAnalysisResultWriteStorage analysisResultStorage = default;

        /// <inheritdoc/>
        public override string TaskTypeId { get => "welvanix.modification.finish"; }

        /// <inheritdoc/>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ModifyTaskParameter parameter, ModifyTaskResult previousValue, TaskResultData result, ModifyTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            /* remove finished modify actions */
            foreach (var analysisId in parameter.AnalysisIds)
            {
                // Finished actions are removed before the statistics are recalculated, so the
                // statistics show the remaining state of each analysis.
                analysisResultStorage.RemoveFinishedModifyActions(analysisId, parameter.SaveModificationDetails);
                analysisResultStorage.CalculateAnalysisStatistics(analysisId);
            }

            /* update results to document errors / warnings */
            {
                var taskPipelineExecutionStatus = taskPipelineStorage.GetTaskPipelineExecutionStatus(parameter.PipelineId);
                // The state is ERROR when there are errors and their count is at least the total
                // action count. Otherwise any error gives ERRORS, then any warning gives WARNINGS,
                // and only a clean run, also one with no actions, gives SUCCESS. For example, 2
                // errors in 10 actions gives ERRORS.
                taskPipelineStorage.SetResultExecutionState(parameter.PipelineId, taskPipelineExecutionStatus.TotalErrorCount > 0 && taskPipelineExecutionStatus.TotalErrorCount >= parameter.TotalModifyActionCount ? ResultExecutionStates.SucceededWithFatalErrors : taskPipelineExecutionStatus.TotalErrorCount > 0 ? ResultExecutionStates.SucceededWithErrors : taskPipelineExecutionStatus.TotalWarningCount > 0 ? ResultExecutionStates.SucceededWithWarnings : ResultExecutionStates.Succeeded);
            }

            /* update results to document errors / warnings */
            {
                // The result statistics are updated before they are read back below, so the final
                // state reflects this run.
                documentationWriteStorage.UpdateModifyResultStatistics(parameter.ModificationId);
            }

            /* calculate statistic */
            var statistic = documentationReadStorage.GetModificationExecutionStatistic(parameter.ModificationId);

            /* mark modification as finish */
            modificationStorage.FinishModification(parameter.ModificationId, statistic.ErrorActionCount > 0 ? ModificationResult.SucceededWithErrors : ModificationResult.Succeeded);

            /* mark task as successful */
            result.TaskState = TaskStates.Succeeded;
        }
    }
}
