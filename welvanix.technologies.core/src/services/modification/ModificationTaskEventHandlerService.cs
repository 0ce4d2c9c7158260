using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.data.modification;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.services.modification;

/// <summary>
/// This service handles the deletion of tasks and their cancellation.
/// </summary>
public sealed class ModificationTaskEventHandlerService : TaskEventHandlerBaseService<TaskPipelineTaskParameter>
{
	/// <recommendation name="Modification Manager">
	/// This service should be included to be able to call functions that manage modifications in the CL / CU backend.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private IModificationManager modificationManager;

	/// <recommendation name="Modification Storage">
	/// This service should be included to perform all modification handling tasks that require storage access.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private IModificationStorage modificationStorage;

	/// <recommendation name="Documentation Write storage">
	/// This service should be included to be able to call functions that write documentation objects to the storage.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private IDocumentationWriteStorage documentationWriteStorage;

	/// <recommendation name="Documentation Read storage">
	/// This service should be included to be able to call functions that read documentation objects from the storage.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private IDocumentationReadStorage documentationReadStorage;
	
	/// <recommendation name="Task Pipeline storage">
	/// This service should be included to be able to call functions that read and update task pipelines in the storage.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private ITaskPipelineStorage taskPipelineStorage;

	/// <recommendation name="Analysis Result Write Storage">
	/// This service should be included to be able to call functions that write analysis objects to the storage - e.g.: delete a analysis result object from the storage.
	/// </recommendation>
	[InjectedService(RunLevel.Load)] private IAnalysisResultWriteStorage analysisResultStorage;
	
	/// <inheritdoc cref="ITaskEventHandlerService.TaskTypeId"/>
	public override string TaskTypeId => "welvanix.taskPipeline";

	/// <summary>
	/// Updates the state of a task that has failed within a pipeline.
	/// </summary>
	/// <param name="taskConfiguration">Details about the task.</param>
	/// <param name="parameter">Details about the completed pipeline task.</param>
	protected override void OnTaskFailed(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter)
	{
		// The base handling runs first, before any modification-specific cleanup.
		base.OnTaskFailed(taskConfiguration, parameter);

		// check: was a modification in execution
		if (parameter.NextPipelineTaskId.IsModificationMainTask(out var modificationId))
		{
		    var modificationInformationData = this.modificationStorage.GetModificationInformation(modificationId);
		    foreach (var analysisId in modificationInformationData.AnalysisIds)
		    {
			    // Finished modify actions are removed first so that the statistics calculated next
			    // cover only the actions that remain.
			    this.analysisResultStorage.RemoveFinishedModifyActions(analysisId, true);
			    this.analysisResultStorage.CalculateAnalysisStatistics(analysisId);
		    }
		    // The pipeline is flagged WARNING on every failure of a modification main task,
		    // whatever the error count turns out to be.
		    this.taskPipelineStorage.SetResultExecutionState(parameter.TaskPipelineId, ResultExecutionStates.SucceededWithWarnings);
			
		    // Modify result statistics are refreshed before they are read below. If this ran after
		    // the read, the error count deciding the final state could be out of date.
		    this.documentationWriteStorage.UpdateModifyResultStatistics(modificationId);
		    
		    var modificationExecutionStatistic = this.documentationReadStorage.GetModificationExecutionStatistic(modificationId);
		    // The final state depends only on the error action count. Any count above zero gives
		    // FINISHED_WITH_ERROR, and zero gives FINISHED. This happens even though the task
		    // itself failed.
		    this.modificationStorage.FinishModification(modificationId, modificationExecutionStatistic.ErrorActionCount > 0 ? ModificationResult.SucceededWithErrors : ModificationResult.Succeeded);
		}
	}

	/// <summary>
	/// This method is called when a task was removed by a frontend user (e.g.: he canceled it).
	/// It unlocks the objects so that they can be accessed afterward.
	/// </summary>
	/// <param name="taskConfiguration">Details about the task.</param>
	/// <param name="parameter">Details about the pipeline task.</param>
	/// <param name="taskState">The state of the task before the cancellation.</param>
	protected override void OnTaskDeleted(TaskConfigurationData taskConfiguration, TaskPipelineTaskParameter parameter, int taskState)
	{
		// Only deletions of tasks that ended FAILED or FINISHED_WITH_ERRORS are handled. Deleting
		// a task in any other state does nothing here.
		if (taskState == TaskStates.Failed)
		{
			// check: was a modification in execution
			if (parameter.NextPipelineTaskId.IsModificationMainTask(out var modificationId))
			{
				this.LogInfo($"Modification {modificationId} canceled");
				// Execution is stopped before any analysis is deleted, so the modification no
				// longer works on analyses that are about to be removed.
				this.modificationManager.CancelModificationExecution(modificationId);

				// Analyses are deleted only when the pipeline carries the MODIFICATION_PIPELINE
				// flag. Other pipeline types keep their analyses, and the modification is only
				// cancelled.
				if ((this.taskPipelineStorage.GetPipelineType(parameter.TaskPipelineId) & 2 /* modification pipeline */) != 0)
				{
					var modificationInformationData = this.modificationStorage.GetModificationInformation(modificationId);
					// If no modification information is stored, there are no analysis ids to
					// delete, so this step is skipped.
					if (modificationInformationData != null)
					{
						foreach (var analysisId in modificationInformationData.AnalysisIds)
						{
							this.LogInfo($"Modification {modificationId} canceled -> analysis {analysisId} will be deleted");
							this.analysisResultStorage.DeleteAnalysis(analysisId);
						}
					}
				}
			}
		}
	}
}
