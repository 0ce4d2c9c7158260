/*
 * Prepares a modification's stored modify actions for execution, schedules the result as a task
 * pipeline, and can cancel a running modification. PrepareModification pages through the actions
 * and passes each page to summarizeModifyActions, which merges same-object actions through the
 * technology connectors and carries unplaceable actions into the next page. It then sorts the page
 * with compare, cuts it into sequences arranged in dependency levels, and stores them with an
 * execution plan. CalculateModificationPipelineTasks reads that plan back and, through buildTasks,
 * turns each sequence into a pipeline task wired to the results of the sequences it depends on.
 * ScheduleModification wraps those tasks in one scheduled pipeline task, so a modification must be
 * prepared before it is scheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using welvanix.core.framework;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.technologies.core.services.modification;

/// <summary>
/// Runs as a service whose dependencies are injected per run level: fields marked Load are used by
/// Load, and fields marked Startup are used by the public methods.
/// </summary>
public sealed class ModificationManagerService : Service, IModificationManager, IFeature
{
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    [InjectedService(RunLevel.Load)]
    private IRpcFeatureRegistration rpcFeatureRegistration;

    [InjectedService(RunLevel.Startup)]
    private IModificationStorage modificationStorage;

    [InjectedService(RunLevel.Startup)]
    private ISystemStorage systemStorage;

    [InjectedService(RunLevel.Startup)]
    private ITaskConfigurationStorage taskConfigurationStorage;

    [InjectedService(RunLevel.Load)]
    private ICurrentTime currentTime;

    [InjectedService(RunLevel.Startup)]
    private ITechnologyConnectorRegistry technologyConnectorRegistry;

    /// <summary>
    /// Returns, for each required modify action that never appears in any page of the modification,
    /// the ids of the actions that require it; requirements met by an action in an earlier or later
    /// page are dropped.
    /// </summary>
    public Dictionary<Guid, Guid[]> GetRequiredModifyActionIds(int modificationId)
    {
        // Page size; the count query and the page query must use the same stride so every action
        // is visited exactly once.
        var modifyActionLimit = 10000;
        var totalModifyActionCount = modificationStorage.GetModifyActionCount(modificationId, true);
        var unresolvedRequirementModifyActions = new Dictionary<Guid, Guid[]>();
        var resolvedIds = new HashSet<Guid>();

        for (var modifyActionIndex = 0; modifyActionIndex < totalModifyActionCount; modifyActionIndex += modifyActionLimit)
        {
            var modifyActions = new List<ModifyActionData>(modificationStorage.GetModifyActionsPage(modificationId, modifyActionIndex, modifyActionLimit, false));

            // Holds only the requirements this page cannot satisfy by itself, because
            // calculateRequiredModifyActionIds removes ids found in the page.
            var requiredIds = calculateRequiredModifyActionIds(modifyActions);

            // Marking the page's ids as resolved before merging lets a later page clear a
            // requirement that an earlier page recorded as open.
            foreach (var modifyAction in modifyActions)
            {
                resolvedIds.Add(modifyAction.ModifyActionId);
                unresolvedRequirementModifyActions.Remove(modifyAction.ModifyActionId);
            }

            // A requirement is kept open only if its id has not appeared in this or any earlier
            // page; requiring ids for the same key are appended across pages.
            foreach (var requiredId in requiredIds)
            {
                if (!resolvedIds.Contains(requiredId.Key))
                {
                    if (unresolvedRequirementModifyActions.TryGetValue(requiredId.Key, out var ids))
                    {
                        unresolvedRequirementModifyActions[requiredId.Key] = ids.AddRange(requiredId.Value);
                    }
                    else
                    {
                        unresolvedRequirementModifyActions.Add(requiredId.Key, requiredId.Value);
                    }
                }
            }
        }

        // Empty when every requirement is satisfied somewhere in the modification.
        return unresolvedRequirementModifyActions;
    }

    /// <summary>
    /// Prepare modification for execution
    /// </summary>
    /// <param name="modificationId">Modification identifier</param>
    /// <returns>True if modification prepared successfully</returns>
    public bool PrepareModification(int modificationId)
    {
        // Any exception, or actions whose requirements are still unresolved after the last page,
        // leads to the plan being cleared and false being returned.
        try
        {
            // Clears any previous plan first, so a failed run never leaves a plan from an earlier
            // preparation behind.
            modificationStorage.ClearExecutionPlan(modificationId);

            modificationStorage.PrepareModification(modificationId);

            // Caches site lookups per system entry point across all pages, so each entry point is
            // fetched from system storage at most once.
            var systemEntryPointIdToSiteDictionary = new Dictionary<int, SystemEntryPointData>();

            // Carries actions from one page into the next, either because what they require has
            // not been seen yet or because they share an object with the page's tail; anything
            // left after the final page makes preparation fail.
            var unresolvedRequirementModifyActions = new List<ModifyActionData>();

            var totalModifyActionCount = modificationStorage.GetModifyActionCount(modificationId, true);
            var modifyActionLimit = 10000;

            // Both arrays start empty; an empty first-level array later signals that no page has
            // been planned yet.
            var executionPlan = new ModificationExecutionPlanData
            {
                FirstModifyActionSequenceIds = Array.Empty<Guid>(),
                ModifyActionSequenceIds = Array.Empty<Guid>()
            };

            // The page count passed on is capped at the remaining actions, e.g. 25000 actions give
            // pages of 10000, 10000 and 5000, and summarizeModifyActions uses it to detect whether
            // more pages follow.
            for (var modifyActionIndex = 0; modifyActionIndex < totalModifyActionCount; modifyActionIndex += modifyActionLimit)
            {
                // query modify actions from database
                summarizeModifyActions(modificationId, modifyActionIndex, Math.Min(modifyActionLimit, totalModifyActionCount - modifyActionIndex), totalModifyActionCount, ref unresolvedRequirementModifyActions, out var modifyActions);

                // optimize order to reduce number of sequences
                modifyActions.Sort(compare);

                // build sequences
                var modificationSequences = new List<List<Tuple<int, ModifyActionSequenceData>>>(); // <sequences by execution levels>
                // Index of the first action not yet placed in a sequence; actions from here up to
                // the current index form the open range.
                var lastSplitSequenceModifyActionEndIndex = 0;
                var isMerged = false; // current sequence is merged with previous sequence
                var modificationSequence = new List<Tuple<int, ModifyActionSequenceData>>();
                modificationSequences.Add(modificationSequence);
                var minActionsPerSequence = Math.Min(1000, Math.Max(1, applicationConfiguration.GetValue("modification.preparation.minActionsPerSequence", 1000))); // 1..1000
                var maxActionsPerSequence = Math.Min(10000, Math.Max(100, applicationConfiguration.GetValue("modification.preparation.maxActionsPerSequence", 2500))); // 100..10.000
                var maxSequencesPerLevel = Math.Min(8, Math.Max(1, applicationConfiguration.GetValue("modification.preparation.maxParallelSequences", 2))); // 1..8

                // Trace with min 1, max per level 2 and three same-technology actions: if a1 is
                // independent of a0 but a2 depends on a0, a0 forms level 0, and a1 with a2 form
                // level 1. If all three are independent, a0 and a1 share level 0 and a2 opens
                // level 1 because the level is full.
                for (var modifyActionEndIndex = 0; modifyActionEndIndex < modifyActions.Count; modifyActionEndIndex++)
                {
                    // Stays -1 when no dependency check runs or every checked action is
                    // independent, so any non-empty level then satisfies the third split test
                    // below.
                    var requiredSequenceModifyActionEndIndex = -1; // last modify action required by current modify action
                    ModifyActionSequenceData modifyActionSequence;
                    // The check runs only while the open range is non-empty, so right after a
                    // split isMerged keeps its previous value.
                    if (lastSplitSequenceModifyActionEndIndex < modifyActionEndIndex)
                    {
                        isMerged = true;
                        // Compares the current action with every action from the start of the
                        // current level, not only the open range, and stops at the first one it
                        // conflicts with.
                        for (var tmpModifyActionEndIndex = modificationSequence.FirstOrDefault()?.Item1 ?? lastSplitSequenceModifyActionEndIndex; isMerged && tmpModifyActionEndIndex < modifyActionEndIndex; tmpModifyActionEndIndex++)
                        {
                            // Actions of different technologies always count as conflicting; the
                            // connector is asked only when both technologies match.
                            isMerged = modifyActions[tmpModifyActionEndIndex].TechnologyId == modifyActions[modifyActionEndIndex].TechnologyId &&
                                       technologyConnectorRegistry.GetTechnologyConnector(modifyActions[modifyActionEndIndex].TechnologyId).ModificationConnector
                                           .AreModifyActionsIndependent(modifyActions[tmpModifyActionEndIndex], modifyActions[modifyActionEndIndex]);
                            // Records the first conflicting index; the third split test uses it to
                            // see whether the conflict lies before the level's last sequence.
                            if (!isMerged)
                            {
                                requiredSequenceModifyActionEndIndex = tmpModifyActionEndIndex;
                            }
                        }
                    }

                    // split sequences
                    if (isMerged ||
                        modifyActionEndIndex - lastSplitSequenceModifyActionEndIndex >= maxActionsPerSequence || // greater than maximum number of modify actions - prevents out of memory exception
                        modificationSequence.Count > 0 && modificationSequence.Last().Item1 > requiredSequenceModifyActionEndIndex) // uses modify action outside (new) current sequence
                    {
                        // Even when a split is wanted, the open range is closed only once it holds
                        // at least the minimum number of actions, or when the action about to
                        // start the next range has a different system entry point than the range's
                        // first action.
                        if (modifyActionEndIndex - lastSplitSequenceModifyActionEndIndex >= minActionsPerSequence || // greater than minimum number of modify actions to improve performance
                            modifyActions[lastSplitSequenceModifyActionEndIndex].SystemEntryPointId !=
                            modifyActions[modifyActionEndIndex].SystemEntryPointId) // different SEPs merged to single sequence
                        {
                            // Covers indexes lastSplit up to but excluding the current index; the
                            // current action starts the next range. The site comes from the
                            // range's first action, and a missing entry point yields site 0.
                            modifyActionSequence = new ModifyActionSequenceData
                            {
                                Id = Guid.NewGuid(),
                                SiteId = systemEntryPointIdToSiteDictionary.GetOrAdd(modifyActions[lastSplitSequenceModifyActionEndIndex].SystemEntryPointId, systemEntryPointId => systemStorage.GetSystemEntryPoint(systemEntryPointId))?.SiteId ?? 0,
                                RequiredSequenceIds = Array.Empty<Guid>(),
                                ModifyActionIds = modifyActions.Skip(lastSplitSequenceModifyActionEndIndex).Take(modifyActionEndIndex - lastSplitSequenceModifyActionEndIndex).Select(ma => ma.ModifyActionId).Distinct().ToArray()
                            };

                            if (modificationSequence.Count > 0)
                            {
                                // A closed sequence joins the current level only when the current
                                // action was found independent and the level is below
                                // maxSequencesPerLevel; otherwise it opens a new level that will
                                // depend on the whole previous level.
                                if (!isMerged || modificationSequence.Count >= maxSequencesPerLevel)
                                {
                                    modificationSequence = new List<Tuple<int, ModifyActionSequenceData>>();
                                    modificationSequences.Add(modificationSequence);
                                }
                            }

                            // The start index stored with the sequence is what the dependency scan
                            // and the third split test read back.
                            modificationSequence.Add(new Tuple<int, ModifyActionSequenceData>(lastSplitSequenceModifyActionEndIndex, modifyActionSequence));

                            lastSplitSequenceModifyActionEndIndex = modifyActionEndIndex;
                        }
                    }
                }

                // last split
                if (lastSplitSequenceModifyActionEndIndex < modifyActions.Count)
                {
                    // Any actions left open after the loop always form one final sequence,
                    // regardless of the minimum size, placed by the same level rule using the last
                    // isMerged value.
                    var modifyActionSequence = new ModifyActionSequenceData
                    {
                        Id = Guid.NewGuid(),
                        SiteId = systemEntryPointIdToSiteDictionary.GetOrAdd(modifyActions[lastSplitSequenceModifyActionEndIndex].SystemEntryPointId, systemEntryPointId => systemStorage.GetSystemEntryPoint(systemEntryPointId))?.SiteId ?? 0,
                        RequiredSequenceIds = Array.Empty<Guid>(),
                        ModifyActionIds = modifyActions.Skip(lastSplitSequenceModifyActionEndIndex).Take(modifyActions.Count - lastSplitSequenceModifyActionEndIndex).Select(ma => ma.ModifyActionId).Distinct().ToArray()
                    };
                    if (modificationSequence.Count > 0)
                    {
                        if (!isMerged || modificationSequence.Count >= maxSequencesPerLevel)
                        {
                            modificationSequence = new List<Tuple<int, ModifyActionSequenceData>>();
                            modificationSequences.Add(modificationSequence);
                        }
                    }

                    modificationSequence.Add(new Tuple<int, ModifyActionSequenceData>(lastSplitSequenceModifyActionEndIndex, modifyActionSequence));
                }

                // empty
                if (modifyActions.Count == 0)
                {
                    // A page with no actions still gets one empty sequence in level 0; its start
                    // index is -1 because it covers no actions.
                    var modifyActionSequence = new ModifyActionSequenceData
                    {
                        Id = Guid.NewGuid(),
                        SiteId = 0,
                        ModifyActionIds = Array.Empty<Guid>(),
                        RequiredSequenceIds = Array.Empty<Guid>()
                    };
                    modificationSequence.Add(new Tuple<int, ModifyActionSequenceData>(-1, modifyActionSequence));
                }

                // save sequences
                for (var levelIndex = 0; levelIndex < modificationSequences.Count; levelIndex++)
                {
                    // Each sequence in a level depends on every sequence of the previous level;
                    // level 0 of a page gets no requirements, including none on an earlier page's
                    // sequences.
                    if (levelIndex > 0)
                    {
                        var currentLevelRequiredSequenceIds = modificationSequences[levelIndex - 1].Select(s => s.Item2.Id).ToArray();
                        foreach (var seq in modificationSequences[levelIndex].Select(t => t.Item2))
                        {
                            seq.RequiredSequenceIds = currentLevelRequiredSequenceIds;

                            modificationStorage.AddModifyActionSequence(modificationId, seq);
                        }
                    }
                    else
                    {
                        foreach (var seq in modificationSequences[levelIndex].Select(t => t.Item2))
                        {
                            modificationStorage.AddModifyActionSequence(modificationId, seq);
                        }
                    }
                }

                // Flattens the levels in order, so a sequence's id always appears after the ids of
                // the sequences it requires.
                var sequenceIds = modificationSequences.Aggregate(new List<Guid>(), (list, level) =>
                {
                    list.AddRange(level.Select(t => t.Item2.Id).ToArray());
                    return list;
                }).ToArray();

                // Only the first page supplies the plan's starting sequences; later pages only
                // append their sequence ids.
                if (executionPlan.FirstModifyActionSequenceIds.Length == 0)
                {
                    executionPlan.FirstModifyActionSequenceIds = modificationSequences[0].Select(t => t.Item2.Id).ToArray();
                    executionPlan.ModifyActionSequenceIds = sequenceIds;
                }
                else
                {
                    executionPlan.ModifyActionSequenceIds = executionPlan.ModifyActionSequenceIds.AddRange(sequenceIds);
                }
            }

            // With open requirements the method falls through to clear the plan and return false,
            // without raising an error.
            if (unresolvedRequirementModifyActions.Count == 0)
            {
                // Happens only when the modification has no actions at all, since any processed
                // page leaves at least one sequence in level 0; a single empty sequence then gives
                // the plan a valid start.
                if (executionPlan.FirstModifyActionSequenceIds.Length == 0)
                {
                    var modifyActionSequence = new ModifyActionSequenceData
                    {
                        Id = Guid.NewGuid(),
                        ModifyActionIds = Array.Empty<Guid>(),
                        RequiredSequenceIds = Array.Empty<Guid>(),
                        SiteId = 0
                    };

                    modificationStorage.AddModifyActionSequence(modificationId, modifyActionSequence);

                    executionPlan.FirstModifyActionSequenceIds = [modifyActionSequence.Id];
                    executionPlan.ModifyActionSequenceIds = executionPlan.FirstModifyActionSequenceIds;
                }

                modificationStorage.SetExecutionPlan(modificationId, executionPlan);
                return true;
            }
        }
        catch (Exception ex)
        {
            // The exception is logged, then the shared cleanup after the block clears the plan.
            LogError($"Error while preparing modification: {ex}");
        }

        modificationStorage.ClearExecutionPlan(modificationId);
        return false;
    }

    public Guid ScheduleModification(int modificationId, int userId, string userComment, DateTime startTime, LanguageStringData modificationName = null, LanguageStringData modificationDescription = null)
    {
        // One id serves as the pipeline's task id, the scheduled task's context id, the
        // finished-notification message and the return value.
        var modificationTaskGroupId = Guid.NewGuid();

        // schedule modification tasks
        var taskPriority = startTime.Subtract(currentTime.GetCurrentUtcTime()).TotalSeconds > 5d ? 300 /* high */ : 1300 /* normal */;
        // A start more than 5 seconds after the current UTC time gives priority 300, anything
        // sooner gives 1300; e.g. 10 seconds ahead gives 300, 2 seconds gives 1300.
        var modificationPipelineTaskConfigurations = CalculateModificationPipelineTasks(modificationId, (short)taskPriority, modificationTaskGroupId, true);
        var modificationInformation = modificationStorage.GetModificationInformation(modificationId);
        var modificationPipeline = new TaskPipelineDefinitionData
        {
            PipelineType = 2, // modification pipeline
            Name = modificationName ?? "cos_modificationPipeline_modify_name".ToLanguageString(),
            Description = modificationDescription ?? "cos_modificationPipeline_modify_description".ToLanguageString(),
            Tasks = modificationPipelineTaskConfigurations.ToArray()
        };

        // Records the schedule before the task is saved, using the same group id that the task
        // carries as its context.
        modificationStorage.ScheduleModification(modificationId, userId, userComment, startTime, modificationTaskGroupId);

        // execution tasks
        var modificationTaskConfiguration = new TaskConfigurationData
        {
            ContextId = modificationTaskGroupId,
            TaskTypeId = "welvanix.taskPipeline",
            Priority = (short)taskPriority,
            SiteId = 0,
            Parameter = new TaskPipelineTaskParameter
            {
                PipelineConfiguration = modificationInformation,
                TaskPipelineId = modificationTaskGroupId,
                IsTaskPipelineCreated = false,
                TaskFinishedNotifyMessage = modificationTaskGroupId.ToString(),
                Definition = modificationPipeline,
                InitialVariables = new Dictionary<string, object>()
            },
            ScheduledTime = startTime
        };

        // The whole modification is saved as a single task-pipeline task scheduled at startTime;
        // its pipeline definition embeds the sequence tasks calculated above.
        taskConfigurationStorage.SaveNewTasks(new[] { modificationTaskConfiguration });

        return modificationTaskGroupId;
    }

    /// <summary>
    /// Builds a task list in this order: the hidden parent task, the start task, one execute task
    /// per planned sequence, then the finish task that waits for all of them.
    /// </summary>
    public TaskPipelineTaskItemConfigurationData[] CalculateModificationPipelineTasks(int modificationId, short taskPriority, Guid executionContextId, bool saveModificationDetails)
    {
        var taskItems = new List<TaskPipelineTaskItemConfigurationData>();

        // START
        var modifyStartTaskId = $"Modify-Start ({Guid.NewGuid()})";

        // Filled with the analysis id of every action across all sequences before any task
        // parameter reads it.
        var analysisIds = new HashSet<int>();

        // Read from storage, so PrepareModification must have stored a plan for this modification
        // first.
        var executionPlan = modificationStorage.GetExecutionPlan(modificationId);

        // Maps a required action id to the variable names its requiring actions read; buildTasks
        // fills it.
        var modifyActionDependencies = new Dictionary<Guid, List<string>>();

        var taskActionSummary = new Dictionary<Guid, ModifyActionSequenceData>();
        collectModifyActionSequences(modificationId, ref taskActionSummary);

        var modifyPipelineTaskId = $"Modify-Main ({modificationId})";
        var modifyPipelineTask = new TaskPipelineTaskItemConfigurationData
        {
            TaskId = modifyPipelineTaskId,
            FinishedTaskIds = Array.Empty<string>(),
            VariableCalculationExpressions = new Dictionary<string, string>(),
            Name = "cos_modificationPipeline_modify_modify".ToLanguageString(),
            Description = "cos_modificationPipeline_modify_modify_description".ToLanguageString()
        };

        // Counts action ids over every stored sequence of the modification.
        var totalModifyActionCount = taskActionSummary.Sum(seq => seq.Value.ModifyActionIds.Length);
        var totalProblemCount = 0;
        // buildTasks returns deferred actions instead of tasks, because every sequence task needs
        // the final problem total and analysis ids, which are known only after all sequences are
        // visited.
        buildTasks(modificationId, modifyPipelineTaskId, taskPriority, executionPlan, modifyStartTaskId, ref modifyActionDependencies, ref analysisIds, taskActionSummary, saveModificationDetails, executionContextId, totalModifyActionCount, ref totalProblemCount, out var addTaskActions);
        // Runs the deferred actions in plan order, handing each the finished totals.
        foreach (var addTaskAction in addTaskActions)
        {
            // execute task action
            addTaskAction(taskItems, totalProblemCount, analysisIds);
        }

        // MAIN
        taskItems.Insert(0, modifyPipelineTask);

        // Inserted at index 1, after the parent task; every sequence task and the finish task list
        // it as finished, and its result is stored as startResult, which the sequence tasks read
        // for the user comment id.
        taskItems.Insert(1,
            new TaskPipelineTaskItemConfigurationData
            {
                ParentTaskId = modifyPipelineTaskId,
                TaskId = modifyStartTaskId,
                FinishedTaskIds = Array.Empty<string>(),
                VariableCalculationExpressions = new Dictionary<string, string>
                {
                    { "startResult", "finishedTask" }
                },
                IsHidden = true,
                Ratio = 0,
                Configuration = new TaskConfigurationData
                {
                    ParentTaskId = 0,
                    SiteId = 0,
                    TaskTypeId = "welvanix.modification.start",
                    Priority = taskPriority,
                    Parameter = new ModifyTaskParameter
                    {
                        PipelineId = executionContextId,
                        PipelineTaskId = modifyPipelineTaskId,
                        ModificationProgressVariableName = $"var_modify_{executionContextId.ToString().Replace("-", string.Empty)}",
                        TotalModifyActionCount = 0,
                        TotalProblemCount = 0,
                        ModificationId = modificationId,
                        AnalysisIds = analysisIds.ToArray(),
                        UserCommentId = 0,
                        ModifyActionSequenceId = Guid.Empty,
                        SaveModificationDetails = saveModificationDetails
                    }
                }
            });

        // FINISH
        taskItems.Add(new TaskPipelineTaskItemConfigurationData
        {
            ParentTaskId = modifyPipelineTaskId,
            TaskId = $"Modify-End ({Guid.NewGuid()})",
            FinishedTaskIds = taskActionSummary.Keys.Select(getModifySequenceTaskName).Union([modifyStartTaskId]).ToArray(),
            VariableCalculationExpressions = new Dictionary<string, string>(),
            Name = "cos_modificationPipeline_modify_postprocess".ToLanguageString(),
            Description = "cos_modificationPipeline_modify_postprocess_description".ToLanguageString(),

            IsHidden = true,
            Ratio = 0,
            Configuration = new TaskConfigurationData
            {
                ParentTaskId = 0,
                SiteId = 0,
                TaskTypeId = "welvanix.modification.finish",
                Priority = taskPriority,
                Parameter = new ModifyTaskParameter
                {
                    PipelineId = executionContextId,
                    PipelineTaskId = modifyPipelineTaskId,
                    ModificationProgressVariableName = $"var_modify_{executionContextId.ToString().Replace("-", string.Empty)}",
                    TotalModifyActionCount = totalModifyActionCount,
                    TotalProblemCount = totalModifyActionCount,
                    ModificationId = modificationId,
                    AnalysisIds = analysisIds.ToArray(),
                    UserCommentId = -1,
                    ModifyActionSequenceId = Guid.Empty,
                    SaveModificationDetails = saveModificationDetails
                }
            }
        });

        // The start and finish task ids contain fresh GUIDs, so repeated calls for the same
        // modification produce different ids.
        return taskItems.ToArray();
    }

    /// <summary>
    /// Cancel modification execution
    /// </summary>
    /// <param name="modificationId">Modification identifier</param>
    /// <returns>True if the cancel execution is accepted</returns>
    public bool CancelModificationExecution(int modificationId)
    {
        var modificationInformation = modificationStorage.GetModificationInformation(modificationId);
        // Returns false for an unknown modification or one not currently executing, without
        // changing anything.
        if (modificationInformation == null || modificationInformation.State != ModificationState.Executing)
        {
            return false;
        }

        // Removes the still-active tasks of the execution context first, then marks the
        // modification as finished with a Canceled result.
        taskConfigurationStorage.DeleteActiveContextTasks(modificationInformation.ExecutionContextId);

        modificationStorage.FinishModification(modificationId, ModificationResult.Canceled);

        return true;
    }

    /// <summary>
    /// Produces one page's working action list: merged with carried-over actions, stripped of
    /// actions that cannot be placed yet, and with same-object groups replaced by connector
    /// summaries. New summary actions are saved to storage.
    /// </summary>
    private void summarizeModifyActions(
        // method parameters
        int modificationId,
        int modifyActionStartIndex,
        int modifyActionPageCount,
        int totalModifyActionCount,
        ref List<ModifyActionData> unresolvedRequirementModifyActions,

        // method results
        out List<ModifyActionData> modifyActions)
    {
        // Carried-over actions come first, followed by the stored page, so actions deferred from
        // the previous page are processed together with it.
        var allModifyActions = new List<ModifyActionData>(unresolvedRequirementModifyActions.Union(modificationStorage.GetModifyActionsPage(modificationId, modifyActionStartIndex, modifyActionPageCount, false)));

        // find summarized modify actions
        var deleteSourceModifyActionIds = allModifyActions.Where(ma => ma.SourceModifyActionIds?.Length > 0).Select(ma => ma.ModifyActionId).ToArray();

        // Actions that already list source actions are deleted from storage and dropped, so only
        // actions without source ids are summarized again.
        if (deleteSourceModifyActionIds.Length > 0)
        {
            modificationStorage.DeleteModifyActions(modificationId, deleteSourceModifyActionIds);

            allModifyActions.RemoveAll(ma => ma.SourceModifyActionIds?.Length > 0);
        }

        // find required (or unresolved required):
        var requiredModifyActionIds = calculateRequiredModifyActionIds(allModifyActions).Keys.ToHashSet();

        // The carry-over list was already merged into allModifyActions above, so it is cleared
        // here and refilled for the next page.
        unresolvedRequirementModifyActions.Clear();
        if (requiredModifyActionIds.Count > 0)
        {
            // Actions whose requirements are not in this working set move to the carry-over list;
            // e.g. if A requires X and X is absent, A is deferred until a page supplies X.
            var requiringModifyActionIds = calculateRequiredModifyActionIds(allModifyActions).Values.SelectMany(ids => ids).ToHashSet();
            unresolvedRequirementModifyActions.AddRange(allModifyActions.Where(ma => requiringModifyActionIds.Contains(ma.ModifyActionId)));
            allModifyActions.RemoveAll(ma => requiringModifyActionIds.Contains(ma.ModifyActionId));
        }

        // Applies only when more pages follow; on the last page the trailing actions stay in
        // place.
        if (totalModifyActionCount > modifyActionStartIndex + modifyActionPageCount)
        {
            // Moves the trailing run of actions that share the last action's object URI into the
            // carry-over list, so they can be grouped with same-URI actions of the next page.
            var index = allModifyActions.Count - 1;
            // The walk stops before index 0, so the first action always stays in the page; e.g.
            // URIs [a, b, c, c] move both c entries and keep a and b.
            for (; index > 0 && string.Equals(allModifyActions[allModifyActions.Count - 1].ChangedObjectUri, allModifyActions[index].ChangedObjectUri, StringComparison.Ordinal); index--)
            {
                unresolvedRequirementModifyActions.Add(allModifyActions[index]);
            }

            // For an empty list index is -1 and RemoveRange(0, 0) removes nothing.
            allModifyActions.RemoveRange(index + 1, allModifyActions.Count - index - 1);
        }

        // summarize:
        var addedModifyActionIds = new HashSet<Guid>();
        // Both sets are replaced as a whole inside the lock below, since the parallel workers
        // update them concurrently.
        var removedModifyActionIds = new HashSet<Guid>();
        var modifyActionsByUri = new List<List<ModifyActionData>>();

        // Sorting by URI makes same-object actions adjacent; the grouping below also requires
        // equal technology and entry point.
        allModifyActions.Sort((ma1, ma2) => string.Compare(ma1.ChangedObjectUri, ma2.ChangedObjectUri, StringComparison.Ordinal));
        // Keeps only runs of two or more actions with equal technology, entry point and URI; e.g.
        // URIs [a, a, a, b] form one group of three, and b stays unsummarized.
        for (var index = 0; index < allModifyActions.Count; index++)
        {
            var modifyActionsWithSameUri = new List<ModifyActionData>();
            for (var index2 = index + 1; index2 < allModifyActions.Count && allModifyActions[index2].TechnologyId == allModifyActions[index].TechnologyId && allModifyActions[index2].SystemEntryPointId == allModifyActions[index].SystemEntryPointId && allModifyActions[index2].ChangedObjectUri.Equals(allModifyActions[index].ChangedObjectUri, StringComparison.Ordinal); index2++)
            {
                if (modifyActionsWithSameUri.Count == 0)
                {
                    modifyActionsWithSameUri.Add(allModifyActions[index]);
                }

                modifyActionsWithSameUri.Add(allModifyActions[index2]);
            }

            // Skips past the group; with the loop's increment the next index is the first action
            // after the run.
            if (modifyActionsWithSameUri.Count > 0)
            {
                index += modifyActionsWithSameUri.Count - 1;

                modifyActionsByUri.Add(modifyActionsWithSameUri);
            }
        }

        // Each group goes to its technology's connector in parallel; the shared list and sets are
        // changed only under the lock on allModifyActions.
        Parallel.ForEach(modifyActionsByUri, uriModifyActions =>
        {
            var technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(uriModifyActions.First().TechnologyId).ModificationConnector;
            var usedModifyActionIds = new HashSet<Guid>();
            try
            {
                // The connector returns new summary actions and fills usedModifyActionIds with the
                // ids they replace.
                var summarizeModifyActions = technologyConnector.SummarizeUriModifyActions(uriModifyActions, ref usedModifyActionIds);

                if (summarizeModifyActions?.Length > 0)
                {
                    lock (allModifyActions)
                    {
                        allModifyActions.AddRange(summarizeModifyActions);

                        addedModifyActionIds = addedModifyActionIds.Union(summarizeModifyActions.Select(ma => ma.ModifyActionId)).ToHashSet();
                    }
                }

                if (usedModifyActionIds.Count > 0)
                {
                    lock (allModifyActions)
                    {
                        removedModifyActionIds = removedModifyActionIds.Union(usedModifyActionIds).ToHashSet();
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from the connector call is logged, and nothing from that group is
                // added or removed.
                LogError(ex.ToString());
            }
        });

        // Replaced originals leave the working list; the new summaries remain in it, appended
        // after the sorted actions.
        allModifyActions.RemoveAll(ma => removedModifyActionIds.Contains(ma.ModifyActionId));

        // save modify actions
        modificationStorage.AddModifyActions(modificationId, [.. allModifyActions.Where(ma => addedModifyActionIds.Contains(ma.ModifyActionId))]);

        // The output holds untouched and summary actions; the caller re-sorts it with compare.
        modifyActions = allModifyActions;
    }

    /// <summary>
    /// For each sequence in plan order this loads its actions, registers the variables their
    /// requirements need, adds to the problem count, and queues an action that later adds the
    /// sequence's execute task.
    /// </summary>
    private void buildTasks(
        // method parameters
        int modificationId,
        string modifyPipelineTaskId,
        short taskPriority,
        ModificationExecutionPlanData executionPlan,
        string modifyStartTaskId,
        ref Dictionary<Guid, List<string>> modifyActionDependencies,
        ref HashSet<int> analysisIds,
        Dictionary<Guid, ModifyActionSequenceData> modifyActionSequences,
        bool saveModificationDetails,
        Guid executionContextId,
        int totalActionCount,

        // method IN PARAMETER
        ref int totalProblemCount,

        // method results
        out List<Action<List<TaskPipelineTaskItemConfigurationData>, int, HashSet<int>>> addTaskActions)
    {
        // The ref parameters cannot be captured by the lambdas, so the deferred actions receive
        // the final problem total and analysis ids as arguments, and the dependency map through
        // the local below, which refers to the same dictionary.
        addTaskActions = new List<Action<List<TaskPipelineTaskItemConfigurationData>, int, HashSet<int>>>();
        // Sequences are walked in plan order; expressions of a producing sequence are filled when
        // its task is added, after every requirement has been registered.
        var registeredDependencies = modifyActionDependencies;
        foreach (var modifyActionSequenceId in executionPlan.ModifyActionSequenceIds)
        {
            var modifyActionSequence = modifyActionSequences[modifyActionSequenceId];
            // Loads only the ids listed by the sequence, keyed by action id.
            var modifyActions = modificationStorage.GetModifyActionsList(modificationId, modifyActionSequence.ModifyActionIds).ToDictionary(ma => ma.ModifyActionId, ma => ma);
            foreach (var modifyAction in modifyActions.Values)
            {
                // For each required action, this records the variable name under which the
                // requiring action expects the required action's result variables.
                if (modifyAction.RequiredModifyActions?.Count > 0)
                {
                    foreach (var requiredModifyActionId in modifyAction.RequiredModifyActions)
                    {
                        if (!modifyActionDependencies.TryGetValue(requiredModifyActionId.Key, out var dependencies))
                        {
                            dependencies = new List<string>();
                            modifyActionDependencies[requiredModifyActionId.Key] = dependencies;
                        }

                        // Each name combines the requiring action's id with the hyphen-free text
                        // of the requirement's value, so two actions depending on the same action
                        // get different names.
                        dependencies.Add(getRequiredVariableName(modifyAction.ModifyActionId, requiredModifyActionId.Value.ToString().Replace("-", string.Empty)));
                    }
                }
            }

            // Filled only when the deferred action runs, so requirements registered by sequences
            // later in the plan are included.
            var variableCalculationExpressions = new Dictionary<string, string>();

            // Maps each requiring action to its variable names, each holding the placeholder text
            // that the execute task parameter carries.
            var modifyActionVariables = new Dictionary<Guid, Dictionary<string, string>>();
            foreach (var modifyAction in modifyActions.Values)
            {
                // Collects analysis ids into the shared set, which the start and finish tasks also
                // use.
                analysisIds.Add(modifyAction.AnalysisId);

                if (modifyAction.RequiredModifyActions?.Count > 0)
                {
                    var requiredVariables = new Dictionary<string, string>();
                    modifyActionVariables[modifyAction.ModifyActionId] = requiredVariables;
                    foreach (var requiredModifyActionVariableName in modifyAction.RequiredModifyActions.Values.Select(id => id.ToString().Replace("-", string.Empty)))
                    {
                        var variableName = getRequiredVariableName(modifyAction.ModifyActionId, requiredModifyActionVariableName);

                        requiredVariables[variableName] = "@@requiredVariableName@@";
                    }
                }
            }

            // The task's ratio is the number of actions actually loaded for the sequence.
            var ratio = modifyActions.Count;
            // Each action counts its number of source actions, or 1 when it has none or an empty
            // list; e.g. actions with 3 sources and none add 4.
            totalProblemCount += modifyActions.Values.Sum(ma => Math.Max(1, ma.SourceModifyActionIds?.Length ?? 1));

            // save task action
            addTaskActions.Add((tasks, problemTotal, finalAnalysisIds) =>
            {
                // For every action in this sequence that others require, each registered variable
                // name is set to an expression reading that action's result variables from this
                // task's result.
                foreach (var modifyActionId in modifyActionSequence.ModifyActionIds)
                {
                    if (registeredDependencies.TryGetValue(modifyActionId, out var dependencies))
                    {
                        foreach (var dependency in dependencies)
                        {
                            variableCalculationExpressions[dependency] = $"get(taskResult.PreviousResult.ModifyActionResults, '{modifyActionId}').ResultVariables";
                        }
                    }
                }

                // Read at run time, so totals and analysis ids are the final values passed into
                // the action, not the partial ones seen during the loop.
                var parameter = new
                {
                    PipelineId = executionContextId,
                    PipelineTaskId = modifyPipelineTaskId,
                    ModificationProgressVariableName = $"var_modify_{executionContextId.ToString().Replace("-", string.Empty)}",
                    TotalModifyActionCount = totalActionCount,
                    TotalProblemCount = problemTotal,
                    ModificationId = modificationId,
                    AnalysisIds = finalAnalysisIds.ToArray(),
                    UserCommentId = "@@startResult.PreviousResult.Value.UserCommentId@@",
                    ModifyActionSequenceId = modifyActionSequence.Id,
                    ModifyActionsVariables = modifyActionVariables,
                    SaveModificationDetails = saveModificationDetails
                };

                // The task waits for the start task and the tasks of every sequence this one
                // requires; Union also removes duplicate names.
                tasks.Add(new TaskPipelineTaskItemConfigurationData
                {
                    ParentTaskId = modifyPipelineTaskId,
                    TaskId = getModifySequenceTaskName(modifyActionSequenceId),
                    FinishedTaskIds = (modifyActionSequence.RequiredSequenceIds?.Select(getModifySequenceTaskName).ToArray() ?? Array.Empty<string>()).Union([modifyStartTaskId]).ToArray(),
                    VariableCalculationExpressions = variableCalculationExpressions,
                    Name = "cos_modificationPipeline_modify_modify".ToLanguageString(),
                    Description = "cos_modificationPipeline_modify_modify_description".ToLanguageString(),
                    IsHidden = true,
                    Ratio = ratio,
                    Configuration = new TaskConfigurationData
                    {
                        ParentTaskId = 0,
                        SiteId = modifyActionSequence.SiteId,
                        TaskTypeId = "welvanix.modification.execute",
                        Parameter = parameter,
                        Priority = taskPriority
                    }
                });
            });
        }
    }

    /// <summary>
    /// Indexes every stored sequence of the modification by id, so plan entries can be resolved to
    /// their sequence data.
    /// </summary>
    private void collectModifyActionSequences(
        // method parameters
        int modificationId,

        // method results
        ref Dictionary<Guid, ModifyActionSequenceData> modifyActionSequences)
    {
        foreach (var modifyActionSequence in modificationStorage.GetModifyActionSequences(modificationId))
        {
            modifyActionSequences[modifyActionSequence.Id] = modifyActionSequence;
        }
    }

    /// <summary>
    /// Gives a sequence's task id; the execute tasks and the finished lists of dependent tasks and
    /// the finish task must produce identical names.
    /// </summary>
    private string getModifySequenceTaskName(Guid sequenceId)
    {
        return $"Modify ({sequenceId})";
    }

    // MUST not use '-' in variable name, because it is deemed to be an operator
    private string getRequiredVariableName(Guid modifyActionId, string localVariableName)
    {
        // E.g. action id 00000000-0000-0000-0000-000000000001 with local name abc gives
        // m00000000000000000000000000000001abc; the m prefix keeps the name from starting with a
        // digit.
        return "m" + modifyActionId.ToString().Replace("-", string.Empty) + localVariableName;
    }

    /// <summary>
    /// Returns each required action id missing from the list, mapped to the ids in the list that
    /// require it; e.g. A requires B and C and the list is [A, B], giving {C: [A]}.
    /// </summary>
    private Dictionary<Guid, Guid[]> calculateRequiredModifyActionIds(List<ModifyActionData> modifyActions)
    {
        var requiredModifyActions = new Dictionary<Guid, Guid[]>();
        foreach (var modifyAction in modifyActions)
        {
            if (modifyAction.RequiredModifyActions?.Count > 0)
            {
                foreach (var requiredModifyActionId in modifyAction.RequiredModifyActions.Keys)
                {
                    if (requiredModifyActions.TryGetValue(requiredModifyActionId, out var ids))
                    {
                        requiredModifyActions[requiredModifyActionId] = ids.Add(modifyAction.ModifyActionId);
                    }
                    else
                    {
                        requiredModifyActions[requiredModifyActionId] = [modifyAction.ModifyActionId];
                    }
                }
            }
        }

        // Requirements met inside the list are removed only after all actions have been collected,
        // so the order of the list does not matter.
        foreach (var modifyAction in modifyActions)
        {
            requiredModifyActions.Remove(modifyAction.ModifyActionId);
        }

        return requiredModifyActions;
    }

    /// <summary>
    /// Sort order for a page: a required action comes before the action that requires it, then
    /// actions are ordered by technology id, then by system entry point id, then by the technology
    /// connector's own comparison.
    /// </summary>
    private int compare(ModifyActionData x, ModifyActionData y)
    {
        // if Y requires X, X is executed before Y
        if (y.RequiredModifyActions?.ContainsKey(x.ModifyActionId) ?? false)
        {
            return -1;
        }

        // if X requires Y, Y is executed before X
        if (x.RequiredModifyActions?.ContainsKey(y.ModifyActionId) ?? false)
        {
            return 1;
        }

        // Grouping by technology and entry point keeps actions that can share a sequence next to
        // each other, since the sequence builder treats different technologies as conflicting and
        // splits on entry point changes.
        if (x.TechnologyId != y.TechnologyId)
        {
            return x.TechnologyId.CompareTo(y.TechnologyId);
        }

        if (x.SystemEntryPointId != y.SystemEntryPointId)
        {
            return x.SystemEntryPointId.CompareTo(y.SystemEntryPointId);
        }

        return technologyConnectorRegistry.GetTechnologyConnector(x.TechnologyId).ModificationConnector.CompareModifyActions(x, y);
    }

    /// <summary>
    /// The base load runs before the RPC registration, which exposes this instance under the
    /// preparation feature name.
    /// </summary>
    protected override void Load()
    {
        base.Load();

        rpcFeatureRegistration.RegisterRpcFeature("welvanix.modify.modificationPreparation", () => this, true, false);
    }
}
