/*
 * Runs automated review over analysis results and collects the selected modify actions in a
 * modification, creating an automatic one when the parameter's id is 0. DIRECT review systems hand
 * their storage query to the modification storage, and only a call whose FirstAnalysisResultIndex
 * is 0 applies them. OBJECT_ASSIGNMENT systems are evaluated against each analysis result in the
 * slice given by FirstAnalysisResultIndex and AnalysisResultCount. applyReviewSystems buffers
 * matching actions and stores them in batches, and ExecuteTask stores whatever remains. Progress
 * is written as pipeline status messages, and any exception fails the task.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.review;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.review;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using welvanix.core.framework.constants.tasks;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.tasks.review
{
    /// <summary>
    /// Executes a review task.
    /// </summary>
    public sealed class ReviewTaskExecutorService : TaskExecutorService<ReviewTaskParameter, ReviewTaskResult>
    {
        /// <summary>
        /// The injected current time service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.environment.ICurrentTime currentTime = default;

        /// <summary>
        /// The injected task pipeline storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage taskPipelineStorage = default;

        /// <summary>
        /// The injected review system storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.review.IReviewSystemStorage reviewSystemStorage = default;

        /// <summary>
        /// The injected modification storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationStorage modificationStorage = default;

        /// <summary>
        /// The injected expression evaluator service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.expressions.IExpressionEvaluator expressionEvaluator = default;

        /// <summary>
        /// The injected analysis storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.analysis.IAnalysisResultReadStorage analysisStorage = default;

        /// <inheritdoc/>
        public override string TaskTypeId { get => "welvanix.review"; }

        /// <inheritdoc/>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ReviewTaskParameter parameter, ReviewTaskResult previousValue, TaskResultData result, ReviewTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            // A single catch covers every step. Any exception is logged, marks the task Failed and
            // skips the remaining steps; actions stored before the failure are not removed here.
            try
            {
                var reviewSystems = reviewSystemStorage.GetReviewSystems(parameter.ReviewSystemIds);
                // The count is taken before reviewSystems is narrowed below, so the final status
                // message reports every requested review system, not just the OBJECT_ASSIGNMENT
                // ones.
                var reviewSystemCount = reviewSystems.Length;

                /* ensure task pipeline has all required information */
                {
                    taskPipelineStorage.AddTaskPipelineType(parameter.PipelineId, 1 /* analysis pipeline */);
                }

                /* ensure a modification exists for the review tasks */
                if (parameter.ModificationId == 0)
                {
                    // Zero means no modification exists yet. Both branches write the id into
                    // resultValue, which every later step uses instead of
                    // parameter.ModificationId.
                    resultValue.ModificationId = modificationStorage.CreateModification(parameter.UserId, 2050 /* automatic modification */, parameter.PipelineId, parameter.ScanIds, parameter.AnalysisIds, currentTime.GetCurrentUtcTime());
                    LogInfo($"Modification {resultValue.ModificationId} created by automated review");
                }
                else
                {
                    LogInfo($"Modification {parameter.ModificationId} reused by automated review");
                    resultValue.ModificationId = parameter.ModificationId;
                }

                /* apply review rules */
                if (parameter.FirstAnalysisResultIndex == 0)
                {
                    // DIRECT systems run only in the call that starts at result index 0, so a call
                    // starting at any other index does not apply their queries.
                    var reviewSystemsWithType1 = reviewSystems.Where(rs => rs.Type == ReviewSystemTypes.DIRECT).ToArray();
                    if (reviewSystemsWithType1.Any())
                    {
                        var i = 0;
                        foreach (var reviewSystem in reviewSystemsWithType1)
                        {
                            // The message is set before each system is applied, using integer
                            // division. With 4 systems it shows 0 of 4 (0%), 1 of 4 (25%), 2 of 4
                            // (50%) and 3 of 4 (75%), never 100%.
                            taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusReviewExecution.ToLanguageString(i, reviewSystemsWithType1.Length, i * 100 / reviewSystemsWithType1.Length));
                            ++i;

                            LogDebug($"Applying review system {reviewSystem.Id} on analysis ids {string.Join(", ", parameter.AnalysisIds)} and modification id {resultValue.ModificationId}: {JsonConvert.SerializeObject(reviewSystem.StorageQuery, Formatting.Indented)}");
                            // The matching actions are chosen by the storage from the system's
                            // query, not evaluated here; the query is also logged as indented JSON
                            // at debug level.
                            modificationStorage.AddQueryModifyActions(resultValue.ModificationId, parameter.AnalysisIds, reviewSystem.StorageQuery);
                        }
                    }
                }

                // From here on only OBJECT_ASSIGNMENT systems remain, and systems of any other
                // type are dropped from this array.
                reviewSystems = reviewSystems.Where(rs => rs.Type == ReviewSystemTypes.OBJECT_ASSIGNMENT).ToArray();
                if (reviewSystems.Length > 0)
                {
                    /* apply review rules on each found analysis result */
                    var modifyActions = new List<ModifyActionData>();
                    var analysisIndex = 0;
                    // The total uses the same always-true query without paging, so it counts all
                    // results of the analyses, not only this slice. analysisIndex starts at 0 in
                    // every call. With a total of 200, the 50th result processed here shows 49 of
                    // 200 (24%).
                    var totalAnalysisResultCount = analysisStorage.GetQueryCounters(parameter.AnalysisIds, new StorageQueryData() { Query = new QueryData() { Operation = QueryData.ConstantOperation, ConstantValue = true } }).TotalObjectCount;
                    // The first lambda fetches results for the given queryId, and the second
                    // handles each result returned.
                    ServiceManager.ProcessQueryStorageData<ResourceAnalysisResultData>(queryId =>
                    {
                        // All results match the constant-true query. The ascending ResourceUri
                        // sort gives StartIndex and Count a defined order to page through.
                        return analysisStorage.QueryAnalysisResults(parameter.AnalysisIds, new StorageQueryData()
                        {
                            Query = new QueryData() { Operation = QueryData.ConstantOperation, ConstantValue = true },
                            Paging = new QueryResultPagingData()
                            {
                                StartIndex = parameter.FirstAnalysisResultIndex,
                                Count = parameter.AnalysisResultCount
                            },
                            Sorting = new SortQueryResultData()
                            {
                                Name = "ResourceUri",
                                Direction = 0 /* ascending */,
                            }
                        }, queryId);
                    }, analysisResult =>
                    {
                        taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusReviewExecution.ToLanguageString(analysisIndex, totalAnalysisResultCount, analysisIndex * 100 / totalAnalysisResultCount));
                        ++analysisIndex;

                        // modifyActions is passed by ref, and the method may store and clear it
                        // partway through.
                        applyReviewSystems(modificationStorage, expressionEvaluator, resultValue.ModificationId, reviewSystems, analysisResult, ref modifyActions);
                    });
                    // Actions left in the buffer after the last batch flush are stored here.
                    if (modifyActions.Count > 0)
                    {
                        modificationStorage.AddModifyActions(resultValue.ModificationId, modifyActions.ToArray());
                    }
                }

                /* inform user about the result */
                var selectedModifyActionCount = modificationStorage.GetModifyActionCount(resultValue.ModificationId, false);

                // The count is read back from storage for the whole modification. For a reused
                // modification it also includes actions added before this call.
                LogInfo($"Automated review selected {selectedModifyActionCount} modify actions to modification {resultValue.ModificationId}");

                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusReviewFinished.ToLanguageString(reviewSystemCount, selectedModifyActionCount));
            }
            catch (Exception ex)
            {
                // Failed is the only task state this method sets. The success path leaves
                // result.TaskState unchanged.
                LogError($"Failed to apply review system: " + ex.Message);

                result.TaskState = welvanix.core.framework.constants.tasks.TaskStates.Failed;
            }
        }

        /// <summary>
        /// Apply review systems on analysis result.
        /// </summary>
        /// <param name="modificationStorage">The storage receiving the selected modify actions.</param>
        /// <param name="expressionEvaluator">The service to use for evaluation.</param>
        /// <param name="modificationId">The modification id used in analysisResults.</param>
        /// <param name="reviewSystems">The review systems to apply.</param>
        /// <param name="analysisResult">The analysis result to review.</param>
        /// <param name="modifyActions">The collected modify actions not yet stored.</param>
        private void applyReviewSystems(IModificationStorage modificationStorage, IExpressionEvaluator expressionEvaluator, int modificationId, ReviewSystemData[] reviewSystems, ResourceAnalysisResultData analysisResult, ref List<ModifyActionData> modifyActions)
        {
            // For each analyzer result, its actions are checked in order, and each action is
            // tested against the review systems in order.
            foreach (var analyzerResult in analysisResult.AnalyzerResults)
            {
                foreach (var modifyAction in analyzerResult.Value.Actions)
                {
                    // This is reset for each action, so it only ever reflects the systems tested
                    // for the current action.
                    var applicationResult = false;

                    foreach (var reviewSystem in reviewSystems)
                    {
                        try
                        {
                            // This repeats the type filter applied by the caller, so a system of
                            // any other type leaves applicationResult false.
                            if (reviewSystem.Type == ReviewSystemTypes.OBJECT_ASSIGNMENT)
                            {
                                // The expression sees two variables whose names come from nameof,
                                // so renaming the analysisResult parameter or the modifyAction
                                // loop variable changes the names every review expression must
                                // use.
                                applicationResult = expressionEvaluator.Evaluate<bool>(reviewSystem.Expression, new welvanix.core.framework.data.expressions.ExpressionVariableData[]
                                    {
                                        new welvanix.core.framework.data.expressions.ExpressionVariableData(nameof(analysisResult), analysisResult),
                                        new welvanix.core.framework.data.expressions.ExpressionVariableData(nameof(modifyAction), modifyAction),
                                    }, default);
                            }
                        }
                        catch
                        {
                            // A failing evaluation skips only this system. applicationResult is
                            // still false at this point, so the error counts as no match.
                            continue;
                        }

                        if (applicationResult)
                        {
                            modifyActions.Add(modifyAction);
                            // The buffer is stored once it exceeds 250 entries, that is, at 251,
                            // and is then cleared. Full batches therefore hold 251 actions each.
                            if (modifyActions.Count > 250)
                            {
                                modificationStorage.AddModifyActions(modificationId, modifyActions.ToArray());
                                modifyActions.Clear();
                            }
                            // The first matching system wins, so an action is added at most once,
                            // however many systems would match it.
                            break;
                        }
                    }

                    if (applicationResult)
                    {
                        // After the first matching action, the rest of this analyzer result's
                        // actions are skipped and the loop moves to the next analyzer result. At
                        // most one action per analyzer result is selected.
                        break;
                    }
                }
            }
        }
    }
}
