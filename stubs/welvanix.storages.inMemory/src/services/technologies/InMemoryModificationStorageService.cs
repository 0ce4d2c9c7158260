// Stand-in for SQL Server: the modifications in memory, in place of 028's MsSqlModificationStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.licenses;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Modifications with their state (created, prepared, scheduled, executing, executed), their modify actions in the
    /// order added, action sequences and execution plan. The licence's MaxModifyActionCount caps the actions as in the
    /// MS-SQL storage. A failed modification (result 10 or more) releases its actions for other modifications.
    /// </summary>
    public sealed class InMemoryModificationStorageService : InMemoryStorageService, IModificationStorage
    {
        private sealed class Modification
        {
            public ModificationInformationData Information;
            public readonly List<ModifyActionData> Actions = new List<ModifyActionData>();
            public readonly List<ModifyActionSequenceData> Sequences = new List<ModifyActionSequenceData>();
            public Guid[] FirstSequenceIds;
            public bool Released;
        }

        private const int ScheduledModification = 512, SchedulingLatency = 4, NextScan = 1;
        private readonly Dictionary<int, Modification> modifications = new Dictionary<int, Modification>();
        private readonly InMemoryAnalysisStorageService analysisStorage;

        [InjectedService(RunLevel.Activate)] private ILicenseStorage licenseStorage;

        public InMemoryModificationStorageService(InMemoryAnalysisStorageService analysisStorage) => this.analysisStorage = analysisStorage;

        protected override string[] ServiceNames { get; } = { "welvanix.modify.modificationStorage" };

        public ModificationInformationData GetModificationInformation(int modificationId)
        {
            lock (access)
                return modifications.TryGetValue(modificationId, out var modification) ? Copy(modification.Information) : null;
        }

        public ModificationInformationData[] GetAllModificationInformation()
        {
            lock (access)
                return modifications.Values.Select(modification => Copy(modification.Information)).ToArray();
        }

        public int CreateModification(int userId, int mode, Guid taskPipelineId, int[] scanIds, int[] analysisIds, DateTime creationTime)
        {
            var information = new ModificationInformationData
            {
                ModificationId = (int)NextId("technologies.modifications"), ModificationMode = mode, State = ModificationState.Created, UserId = userId,
                AnalysisPipelineId = taskPipelineId, ScanIds = scanIds, AnalysisIds = analysisIds, CreateTime = creationTime
            };
            lock (access)
                modifications[information.ModificationId] = new Modification { Information = information };
            notification.BroadcastNotify("welvanix.modifications.modificationsCreated", information.ModificationId);
            return information.ModificationId;
        }

        public void PrepareModification(int modificationId) => setState(modificationId, new[] { ModificationState.Created }, ModificationState.Prepared);

        public void ScheduleModification(int modificationId, int userId, string userComment, DateTime startTime, Guid executionContextId)
        {
            lock (access)
            {
                var information = modification(modificationId, ModificationState.Prepared, ModificationState.Scheduled).Information;
                information.ModificationMode = currentTime.GetCurrentUtcTime().AddMinutes(1) < startTime ? ScheduledModification | SchedulingLatency : ScheduledModification | NextScan;
                information.State = ModificationState.Scheduled;
                information.UserId = userId;
                information.UserComment = userComment;
                information.StartTime = startTime;
                information.ExecutionContextId = executionContextId;
            }
            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
        }

        /// <summary>False (and nothing changed) when the modification has been started already.</summary>
        public bool ExecuteModification(int modificationId, long userCommentId)
        {
            lock (access)
            {
                var information = modification(modificationId).Information;
                if (information.State < ModificationState.Scheduled)
                    throw new Exception($"Wrong state of modification {modificationId}! {information.State} != {ModificationState.Scheduled}");
                if (information.State > ModificationState.Scheduled)
                {
                    LogError($"Modification {modificationId} has been started and is in wrong state! {information.State} != {ModificationState.Scheduled}");
                    return false;
                }
                information.State = ModificationState.Executing;
                information.UserCommentId = userCommentId;
                information.Result = ModificationResult.Unknown;
            }
            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
            return true;
        }

        public bool FinishModification(int modificationId, int modificationResult)
        {
            lock (access)
            {
                var found = modification(modificationId);
                if (found.Information.State < ModificationState.Executing)
                    throw new Exception($"Wrong state of modification {modificationId}! {found.Information.State} != {ModificationState.Executing}");
                if (found.Information.State == ModificationState.Executing)
                {
                    found.Information.State = ModificationState.Executed;
                    found.Information.Result = modificationResult;
                }
                found.Released = modificationResult >= 10;
            }
            notification.BroadcastNotify("welvanix.modifications.modificationsFinished", modificationId);
            return true;
        }

        public void DeleteModification(int modificationId)
        {
            lock (access)
            {
                modification(modificationId);
                modifications.Remove(modificationId);
            }
            notification.BroadcastNotify("welvanix.modifications.modificationsDeleted", modificationId);
        }

        /// <summary>For each action: whether it is held by a modification (this one or another that has not released it).</summary>
        public Dictionary<Guid, bool> AreModifyActionsAdded(int modificationId, Guid[] modifyActionIds)
        {
            lock (access)
            {
                var held = new HashSet<Guid>(modifications.Values.Where(found => !found.Released).SelectMany(found => found.Actions.Select(action => action.ModifyActionId)));
                return modifyActionIds.Distinct().ToDictionary(id => id, held.Contains);
            }
        }

        public void AddModifyActions(int modificationId, ModifyActionData[] modifyActions)
        {
            Exception remainingException = null;
            var maxModifyActionCount = licenseStorage.GetIntValue("MaxModifyActionCount", int.MaxValue);
            if (maxModifyActionCount > 0 && maxModifyActionCount < int.MaxValue)
            {
                var oldModifyActionCount = GetModifyActionCount(modificationId, false);
                if (oldModifyActionCount + modifyActions.Count(action => !(action.SourceModifyActionIds?.Length > 0)) > maxModifyActionCount)
                {
                    remainingException = new OperationFailedException(90000.ToLanguageString(maxModifyActionCount));
                    modifyActions = modifyActions.Take(maxModifyActionCount - oldModifyActionCount).ToArray();
                }
            }

            lock (access)
            {
                var actions = modification(modificationId).Actions;
                actions.RemoveAll(action => modifyActions.Any(added => added.ModifyActionId == action.ModifyActionId));
                actions.AddRange(modifyActions.Select(Copy));
            }
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
            if (remainingException != null)
                throw remainingException;
        }

        /// <summary>Adds the modify actions of the analysis results that match the query, at most the page's count and the licence's cap.</summary>
        public void AddQueryModifyActions(int modificationId, int[] analysisIds, StorageQueryData analysisQuery)
        {
            var count = Math.Min(analysisQuery.Paging?.Count ?? int.MaxValue, licenseStorage.GetIntValue("MaxModifyActionCount", int.MaxValue));
            var actions = analysisStorage.Matching(analysisIds, analysisQuery.Query).SelectMany(result => result.AnalyzerResults.Values.SelectMany(analyzerResult => analyzerResult.Actions)).Take(Math.Max(count, 0)).ToArray();
            lock (access)
            {
                var known = modification(modificationId).Actions;
                known.AddRange(actions.Where(action => known.All(added => added.ModifyActionId != action.ModifyActionId)).Select(Copy));
            }
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        /// <summary>Without the computed actions only the actions that were not built from other actions count.</summary>
        public int GetModifyActionCount(int modificationId, bool withComputedActions)
        {
            lock (access)
                return modification(modificationId).Actions.Count(action => withComputedActions || !(action.SourceModifyActionIds?.Length > 0));
        }

        /// <summary>Without the summarized actions the actions that other actions were built from are left out.</summary>
        public ModifyActionData[] GetModifyActionsPage(int modificationId, int startIndex, int count, bool includeSummarizedModifyActions = true)
        {
            lock (access)
            {
                var actions = modification(modificationId).Actions;
                var summarized = new HashSet<Guid>(actions.SelectMany(action => action.SourceModifyActionIds ?? new Guid[0]));
                return actions.Where(action => includeSummarizedModifyActions || !summarized.Contains(action.ModifyActionId)).Skip(startIndex).Take(count).Select(Copy).ToArray();
            }
        }

        public ModifyActionData[] GetModifyActionsList(int modificationId, Guid[] modifyActionIds)
        {
            lock (access)
                return modification(modificationId).Actions.Where(action => modifyActionIds.Contains(action.ModifyActionId)).Select(Copy).ToArray();
        }

        public void DeleteModifyActions(int modificationId, Guid[] modifyActionIds)
        {
            lock (access)
                modification(modificationId).Actions.RemoveAll(action => modifyActionIds.Contains(action.ModifyActionId));
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        /// <summary>Takes the modify actions of the matching analysis results out of the modification.</summary>
        public void DeleteQueryModifyActions(int modificationId, int[] analysisIds, QueryData analysisQuery)
        {
            var matching = new HashSet<Guid>(analysisStorage.Matching(analysisIds, analysisQuery).SelectMany(result => result.AnalyzerResults.Values.SelectMany(analyzerResult => analyzerResult.Actions)).Select(action => action.ModifyActionId));
            lock (access)
                modification(modificationId).Actions.RemoveAll(action => matching.Contains(action.ModifyActionId));
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        public void AddModifyActionSequence(int modificationId, ModifyActionSequenceData modifyActionSequence)
        {
            var sequence = Copy(modifyActionSequence);
            sequence.RequiredSequenceIds ??= new Guid[0];
            sequence.ModifyActionIds ??= new Guid[0];
            lock (access)
                modification(modificationId).Sequences.Add(sequence);
        }

        public void DeleteModifyActionSequence(int modificationId, Guid modifyActionSequenceId)
        {
            lock (access)
                modification(modificationId).Sequences.RemoveAll(sequence => sequence.Id == modifyActionSequenceId);
        }

        public int GetModifyActionSequenceCount(int modificationId)
        {
            lock (access)
                return modification(modificationId).Sequences.Count;
        }

        public ModifyActionSequenceData GetModifyActionSequence(int modificationId, Guid modifyActionSequenceId)
        {
            lock (access)
                return Copy(modification(modificationId).Sequences.FirstOrDefault(sequence => sequence.Id == modifyActionSequenceId));
        }

        public ModifyActionSequenceData[] GetModifyActionSequences(int modificationId)
        {
            lock (access)
                return modification(modificationId).Sequences.Select(Copy).ToArray();
        }

        /// <summary>Back to created, with no plan and no sequences, from created, prepared or scheduled.</summary>
        public void ClearExecutionPlan(int modificationId)
        {
            lock (access)
            {
                modification(modificationId).FirstSequenceIds = null;
                modification(modificationId).Sequences.Clear();
            }
            setState(modificationId, new[] { ModificationState.Created, ModificationState.Prepared, ModificationState.Scheduled }, ModificationState.Created);
        }

        /// <summary>From prepared to scheduled with the plan.</summary>
        public void SetExecutionPlan(int modificationId, ModificationExecutionPlanData executionPlan)
        {
            setState(modificationId, new[] { ModificationState.Prepared }, ModificationState.Scheduled);
            lock (access)
                modification(modificationId).FirstSequenceIds = executionPlan.FirstModifyActionSequenceIds;
        }

        public ModificationExecutionPlanData GetExecutionPlan(int modificationId)
        {
            lock (access)
            {
                var found = modification(modificationId);
                return new ModificationExecutionPlanData { FirstModifyActionSequenceIds = found.FirstSequenceIds ?? new Guid[0], ModifyActionSequenceIds = found.Sequences.Select(sequence => sequence.Id).ToArray() };
            }
        }

        /// <summary>The modify action of the modification, for the documentation of its result.</summary>
        internal ModifyActionData GetModifyAction(int modificationId, Guid modifyActionId)
        {
            lock (access)
                return modifications.TryGetValue(modificationId, out var found) ? Copy(found.Actions.FirstOrDefault(action => action.ModifyActionId == modifyActionId)) : null;
        }

        private Modification modification(int modificationId, params int[] states)
        {
            if (!modifications.TryGetValue(modificationId, out var found) || states.Length > 0 && !states.Contains(found.Information.State))
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            return found;
        }

        private void setState(int modificationId, int[] currentStates, int nextState)
        {
            lock (access)
                modification(modificationId, currentStates).Information.State = nextState;
            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
        }
    }
}
