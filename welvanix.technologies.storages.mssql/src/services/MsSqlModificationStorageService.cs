/*
 * Stores and reads modifications, their modify actions, action sequences and execution plans in
 * SQL Server by calling named stored procedures through the inherited command executor and reading
 * the returned data sets by table position and column name. State changes pass an expected current
 * state and a next state to the procedure. The shown steps are Created to Prepared in
 * PrepareModification, Prepared to Scheduled in SetExecutionPlan, Scheduled to Executing in
 * ExecuteModification and Executing to Executed in FinishModification, so each step succeeds only
 * after the one before it. ClearExecutionPlan can move a modification back to Created. Most
 * successful writes broadcast a notification whose only payload is the modification id. Adding
 * actions, whether directly or through an analysis query, is capped by the licence value
 * MaxModifyActionCount.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.licenses;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;
using System;

namespace welvanix.technologies.storages.mssql.services
{
    public sealed class MsSqlModificationStorageService
        : MsSqlModifyActionTechnologyStorageService,
            IModificationStorage
    {
        #region constants

        /// <summary>
        /// The single name this service exposes through the base class's ServiceNames override.
        /// </summary>
        protected override string[] ServiceNames { get; } =
        {
            "welvanix.modify.modificationStorage"
        };

        #endregion

        #region private dependencies

        /// <summary>
        /// Sends the change notifications after a successful write. Every broadcast in this class
        /// carries the modification id as its payload, and listeners tell events apart only by the
        /// notification name.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        INotification notification;

        /// <summary>
        /// Read for MaxModifyActionCount by AddModifyActions and by
        /// setModificationQueryModifyActions, with int.MaxValue passed as the fallback value in
        /// both places.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        ILicenseStorage licenseStorage;

        [InjectedService(RunLevel.Startup)]
        IAnalysisResultReadStorage analysisResultReadStorage;

        #endregion

        #region interface implementation

        #region modifications

        #region queries

        /// <summary>
        /// Reuses the shared list reader on a query for a single id and returns its first entry, or
        /// null when the first table has no rows. The procedure must still return all three result
        /// sets, because the reader indexes tables 1 and 2 even when table 0 is empty.
        /// </summary>
        public ModificationInformationData GetModificationInformation(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModificationInformation", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId }
            });

            return getModificationInformation(dataSet).FirstOrDefault();
        }

        /// <summary>
        /// Sends no parameters and returns every modification the procedure yields, in its row
        /// order. An empty first table gives an empty array, not null.
        /// </summary>
        public ModificationInformationData[] GetAllModificationInformation()
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.queryModificationInformation", new Dictionary<string, object>());
            return getModificationInformation(dataSet);
        }

        #endregion

        #region create schedule

        public int CreateModification(int userId, int mode, Guid taskPipelineId, int[] scanIds, int[] analysisIds, DateTime creationTime)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.createModification", new Dictionary<string, object>
            {
                { "@AnalysisPipelineId", taskPipelineId },
                { "@Mode", mode },
                { "@State", (int)ModificationState.Created },
                { "@UserId", userId },
                { "@CreationTime", creationTime },
                { "@ScanIds", scanIds },
                { "@AnalysisIds", analysisIds },
            });
            // The procedure returns the new id as the first column of the first row; an empty
            // result set throws here before any notification is sent.
            var modificationId = (int)dataSet.Tables[0].Rows[0][0];
            notification.BroadcastNotify("welvanix.modifications.modificationsCreated", modificationId);
            return modificationId;
        }

        /// <summary>
        /// Asks the shared state-change procedure to move Created to Prepared with user comment id
        /// 0L and result 0. The returned value must equal Created, the state the change expected.
        /// Any other value throws a general Exception after the procedure has already run, and in
        /// that case no notification is sent.
        /// </summary>
        public void PrepareModification(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.setModificationState", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@UserCommentId", 0L },
                { "@CurrentState", (int)ModificationState.Created },
                { "@NextState", (int)ModificationState.Prepared },
                { "@Result", 0 },
            });

            // An empty result means either the id does not exist or the modification was not in
            // the Created state when the state change was attempted.
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            }
            else if ((int)dataSet.Tables[0].Rows[0][0] != (int)ModificationState.Created)
            {
                // The message reports the returned state and the expected state as raw integers.
                throw new Exception($"Wrong state of modification {modificationId}! {(int)dataSet.Tables[0].Rows[0][0]} != {(int)ModificationState.Created}");
            }

            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
        }

        /// <summary>
        /// Hands scheduling to its own procedure rather than to the shared state-change procedure,
        /// sending the user comment text itself instead of a comment id.
        /// </summary>
        public void ScheduleModification(int modificationId, int userId, string userComment, DateTime startTime, Guid executionContextId
        )
        {
            // @AutomaticMode is always ScheduledModification combined with DemandSynchronization.
            // @Mode depends on how far the start time lies beyond the current UTC time plus one
            // minute. A start five minutes ahead gets ScheduledModification with
            // SchedulingLatency. A start 30 seconds ahead, exactly one minute ahead (the test is
            // strictly less than), or in the past gets ScheduledModification with NextScan.
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.scheduleModification", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@AutomaticMode", (int)ModificationMode.ScheduledModification | (int)ModificationMode.DemandSynchronization },
                { "@Mode", (currentTime.GetCurrentUtcTime().AddMinutes(1) < startTime) ? (int)ModificationMode.ScheduledModification | (int)ModificationMode.SchedulingLatency : (int)ModificationMode.ScheduledModification | (int)ModificationMode.NextScan },
                { "@ScheduleState", (int)ModificationState.Scheduled },
                { "@UserId", userId },
                { "@UserComment", userComment },
                { "@StartTime", startTime },
                { "@ExecutionContextId", executionContextId },
            });

            // Uses the same empty-result rule as PrepareModification. Here, however, the returned
            // value must equal Scheduled, the target state, rather than the state that was
            // expected before the change.
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            }
            else if (CastValue<int>(dataSet.Tables[0].Rows[0][0]) != (int)ModificationState.Scheduled)
            {
                throw new Exception($"Wrong state of modification {modificationId}! {(int)dataSet.Tables[0].Rows[0][0]} != {(int)ModificationState.Scheduled}");
            }

            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
        }

        /// <summary>
        /// Moves Scheduled to Executing, storing the caller's user comment id and the result
        /// Unknown. The method returns true and broadcasts only when the returned state equals
        /// Scheduled. Once the returned state is above Scheduled, a repeated call logs the problem
        /// and returns false instead of throwing. Callers must therefore check the return value and
        /// not rely on exceptions alone.
        /// </summary>
        public bool ExecuteModification(int modificationId, long userCommentId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.setModificationState", new Dictionary<string, object>
            {
                     { "@ModificationId", modificationId },
                     { "@UserCommentId", userCommentId },
                     { "@CurrentState", (int)ModificationState.Scheduled },
                     { "@NextState", (int)ModificationState.Executing },
                     { "@Result", (int)ModificationResult.Unknown }
            });

            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            }

            var modificationState = (int)dataSet.Tables[0].Rows[0][0];

            // A state below Scheduled means the modification was never scheduled and is treated as
            // an error; a state above it means it has already started, which is logged and
            // reported as false with no notification.
            if (modificationState < (int)ModificationState.Scheduled)
            {
                throw new Exception($"Wrong state of modification {modificationId}! {modificationState} != {(int)ModificationState.Scheduled}");
            }
            else if (modificationState > (int)ModificationState.Scheduled)
            {
                // LogError comes from the base class. This path leaves the stored state as the
                // procedure left it and sends no notification.
                LogError($"Modification {modificationId} has been started and is in wrong state! {modificationState} != {(int)ModificationState.Scheduled}");
                return false;
            }

            notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
            return true;
        }

        /// <summary>
        /// Moves Executing to Executed and stores the caller's numeric result in the same call. The
        /// method never returns false: every outcome other than true is an exception. Because a
        /// finish repeated after Executed only logs at debug level, the finish procedure and the
        /// modificationsFinished broadcast can run more than once for the same id.
        /// </summary>
        public bool FinishModification(int modificationId, int modificationResult)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.setModificationState", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@UserCommentId", 0L },
                { "@CurrentState", (int)ModificationState.Executing },
                { "@NextState", (int)ModificationState.Executed },
                { "@Result", modificationResult },
            });

            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            }

            var modificationState = (int)dataSet.Tables[0].Rows[0][0];

            // A state above Executing means it was finished before; this is only logged, and the
            // finish step and notification still run again.
            if (modificationState < (int)ModificationState.Executing)
            {
                throw new Exception($"Wrong state of modification {modificationId}! {modificationState} != {(int)ModificationState.Executing}");
            }
            else if (modificationState > (int)ModificationState.Executing)
            {
                LogDebug($"Modification has already been finished! {modificationState} > {(int)ModificationState.Executing}");
            }

            // Runs as a second, separate database call after the state change.
            // @ReleaseModifyActions is derived from the result alone. For example, a result of 10
            // or 25 sends true, while 9 or 0 sends false.
            dataBaseCommandExecution.ExecuteCommand("technologies.finishModification", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ReleaseModifyActions", modificationResult >= 10 }
            });
            // Uses the modificationsFinished name rather than modificationsChanged, so listeners
            // for changes do not receive this event.
            notification.BroadcastNotify("welvanix.modifications.modificationsFinished", modificationId);
            return true;
        }

        public void DeleteModification(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.deleteModification", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@DeletedState", (int)ModificationResult.Deleted },
            });

            // An empty result means no row was marked; no notification is sent in that case.
            if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId} OR wrong modification state!");
            }

            notification.BroadcastNotify("welvanix.modifications.modificationsDeleted", modificationId);
        }

        #endregion

        #endregion

        #region modify actions

        #region query

        /// <summary>
        /// Sends the candidate ids in one call and reads the answer from the first table only. A
        /// first table with no rows gives an empty dictionary. Convert.ToBoolean accepts both bit
        /// and integer values in _is_added, whereas _action_id must hold a Guid for the direct cast
        /// to work.
        /// </summary>
        public Dictionary<Guid, bool> AreModifyActionsAdded(int modificationId, Guid[] modifyActionIds)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.areModifyActionsAdded", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionIds", modifyActionIds }
            });
            var isAddedDictionary = new Dictionary<Guid, bool>();
            
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                // The dictionary holds one entry per row returned; ids the procedure returns no
                // row for are missing rather than false, and a repeated id keeps its last value.
                isAddedDictionary[(Guid)row["_action_id"]] = Convert.ToBoolean(row["_is_added"]);
            }
            
            return isAddedDictionary;
        }

        /// <summary>
        /// Stores a batch of modify actions in one procedure call. PrepareModifyActionData in the
        /// base class first spreads the batch over seven input collections, which become the
        /// procedure's parameters. remainingException carries a licence-limit error past the write,
        /// so the allowed part of the batch is stored before the caller sees the failure.
        /// </summary>
        public void AddModifyActions(int modificationId, ModifyActionData[] modifyActions)
        {
            Exception remainingException = null;
            // Read on every call, so a changed licence value takes effect for the next batch
            // without a restart.
            var maxModifyActionCount = licenseStorage.GetIntValue("MaxModifyActionCount", int.MaxValue);

            // A limit of 0 or below, or the int.MaxValue default when the licence holds no value,
            // turns the check off.
            if (maxModifyActionCount > 0 && maxModifyActionCount < int.MaxValue)
            {
                // The current count excludes computed actions, so only counted actions are
                // compared with the limit.
                var oldModifyActionCount = GetModifyActionCount(modificationId, false);
                // Only actions with no source action ids count against the licence limit; an
                // action built from one or more sources adds 0. Example: 5 actions, 2 of them with
                // sources, add 3 to the count.
                var newModifyActionCount = modifyActions.Sum(ma => (ma.SourceModifyActionIds?.Length ?? 0) <= 0 ? 1 : 0);

                // If the stored count is already above the limit, the Take count below is
                // negative. For example, limit 100 with 105 stored gives Take(-5), which returns
                // no items. The procedure and the notification then still run with empty inputs.
                // Take cuts by position, and sourced actions are kept as well. For example, limit
                // 100, 95 stored and 10 new of which the first 3 have sources keeps those 3 plus 2
                // counted actions.
                if (oldModifyActionCount + newModifyActionCount > maxModifyActionCount)
                {
                    remainingException = new OperationFailedException(90000.ToLanguageString(maxModifyActionCount));
                    // When the limit would be exceeded, the batch is cut to the room that is left,
                    // the truncated batch is still stored and announced, and the limit error is
                    // thrown only at the end. Example: limit 100, 95 already counted, 10 new ones:
                    // the first 5 are kept.
                    modifyActions = modifyActions.Take(maxModifyActionCount - oldModifyActionCount).ToArray();
                }
            }

            // Each collection is filled through ref by PrepareModifyActionData. The lists may hold
            // several rows per action, while the two dictionaries collapse repeated references
            // into one entry.
            var ownerModifyActionCountData = new List<InputModifyActionData>();
            var modifyActionDependencyData = new List<InputModifyActionDependencyData>();
            var modifyActionSourceData = new List<InputModifyActionSourceData>();
            var modifyActionRelationData = new List<InputModifyActionRelationData>();
            var modifyActionExplanationData = new List<InputModifyActionMessageData>();
            // Keyed with the base class's accountReferenceEqualityComparer, so account references
            // that the comparer treats as equal share one input row. Resource references are keyed
            // by string for the same effect.
            var relationAccountReferencesData = new Dictionary<AccountReferenceData, InputIdAccountReferenceData>(accountReferenceEqualityComparer);
            var resourceReferences = new Dictionary<string, InputResourceReferenceData>();

            // The first selector takes each action's own AnalysisId. The second ignores the action
            // and returns this call's modificationId, so every row in the batch belongs to the
            // same modification.
            PrepareModifyActionData(modifyActions,
                                    modifyAction => modifyAction.AnalysisId,
                                    modifyAction => modificationId,
                                    ref ownerModifyActionCountData,
                                    ref modifyActionDependencyData,
                                    ref modifyActionSourceData,
                                    ref modifyActionRelationData,
                                    ref modifyActionExplanationData,
                                    ref relationAccountReferencesData,
                                    ref resourceReferences);

            // Only the dictionary values are sent; the keys serve just to remove duplicates before
            // the call.
            dataBaseCommandExecution.ExecuteCommand("technologies.addModificationModifyActions", new Dictionary<string, object>
            {
                { "@ModifyActions", ownerModifyActionCountData.ToArray() },
                { "@ResourceReferences", resourceReferences.Values.ToArray() },
                { "@ModifyActionDependencies", modifyActionDependencyData.ToArray() },
                { "@ModifyActionSources", modifyActionSourceData.ToArray() },
                { "@ModifyActionRelations", modifyActionRelationData.ToArray() },
                { "@ModifyActionExplanations", modifyActionExplanationData.ToArray() },
                { "@RelationAccountReferences", relationAccountReferencesData.Values.ToArray() }
            });

            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
            // The exception is raised after the write and the notification, so callers see the
            // limit error while the allowed part of the batch stays stored.
            if (remainingException != null)
                throw remainingException;
        }

        /// <summary>
        /// Adds actions chosen by an analysis query rather than passed one by one. The only limit
        /// is the TOP cap built in setModificationQueryModifyActions, which, unlike
        /// AddModifyActions, does not subtract the actions already stored for the modification. The
        /// broadcast follows the write unconditionally.
        /// </summary>
        public void AddQueryModifyActions(int modificationId, int[] analysisIds, StorageQueryData analysisQuery)
        {
            setModificationQueryModifyActions(modificationId, analysisIds, analysisQuery);
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        /// <summary>
        /// AddModifyActions calls this with withComputedActions set to false for its licence check.
        /// The method reads the first table without checking it, so an empty first result throws an
        /// indexing error rather than the KeyNotFoundException below. The second table is read only
        /// after the existence flag passes.
        /// </summary>
        public int GetModifyActionCount(int modificationId, bool withComputedActions)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionCount", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@DeletedState", (int)ModificationResult.Deleted },
                { "@IncludeComputedActions", withComputedActions },
            });

            // The first result set reports whether the modification exists; the count is read from
            // the second result set only when that flag is non-zero.
            if ((int)dataSet.Tables[0].Rows[0][0] != 0)
            {
                return (int)dataSet.Tables[1].Rows[0][0];
            }
            else
            {
                throw new KeyNotFoundException("Modification does not exist");
            }
        }

        /// <summary>
        /// Only a count of exactly 0 short-circuits; a negative count and any startIndex are sent
        /// to the procedure unchanged. includeSummarizedModifyActions defaults to true.
        /// </summary>
        public ModifyActionData[] GetModifyActionsPage(int modificationId, int startIndex, int count, bool includeSummarizedModifyActions = true)
        {
            // A count of 0 returns an empty array without querying the database.
            if (count == 0)
                return Array.Empty<ModifyActionData>();

            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionsPage", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@StartIndex", startIndex },
                { "@Count", count },
                { "@IncludeSummarizedModifyActions", includeSummarizedModifyActions },
            });
            // getModifyActions indexes four result sets, so the procedure must return all four
            // even when the page is empty.
            return getModifyActions(dataSet);
        }

        /// <summary>
        /// Uses the same four-table reader as the page query, so both methods return actions in the
        /// same shape.
        /// </summary>
        public ModifyActionData[] GetModifyActionsList(int modificationId, Guid[] modifyActionIds)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionsList", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionIds", modifyActionIds },
            });
            return getModifyActions(dataSet);
        }

        #endregion

        #region manipulation

        /// <summary>
        /// The broadcast is sent whether or not the procedure removed anything, because no result
        /// is checked.
        /// </summary>
        public void DeleteModifyActions(int modificationId, Guid[] modifyActionIds)
        {
            // The returned data set is neither read nor disposed here.
            dataBaseCommandExecution.QueryCommand("technologies.removeModificationModifyActions", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionIds", modifyActionIds }
            });
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        /// <summary>
        /// The plain QueryData is wrapped without Paging. The row cap therefore falls back to the
        /// licence value alone: a null Paging gives int.MaxValue, and the minimum of that with the
        /// licence value is the licence value.
        /// </summary>
        public void DeleteQueryModifyActions(int modificationId, int[] analysisIds, QueryData analysisQuery)
        {
            // Unlike the add path, the query actions are set with modification id 0, while the
            // notification still names the real modification id.
            setModificationQueryModifyActions(0, analysisIds, new StorageQueryData { Query = analysisQuery });
            notification.BroadcastNotify("welvanix.modifications.modifyActionsChanged", modificationId);
        }

        /// <summary>
        /// Null dependency or action id arrays are sent as empty arrays; SiteId and Id are passed
        /// as they are. Sequence changes, here and in the delete below, send no notification,
        /// unlike changes to actions.
        /// </summary>
        public void AddModifyActionSequence(int modificationId, ModifyActionSequenceData modifyActionSequence)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.addModifyActionSequence", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionSequenceId", modifyActionSequence.Id },
                { "@ModifyActionSequenceSiteId", modifyActionSequence.SiteId},
                { "@SequenceDependencyIds", modifyActionSequence.RequiredSequenceIds ?? Array.Empty<Guid>() },
                { "@SequenceModifyActionIds", modifyActionSequence.ModifyActionIds ?? Array.Empty<Guid>() }
            });
        }

        /// <summary>
        /// Reads no result and reports nothing, so a call for an id that does not exist gives no
        /// error in this code.
        /// </summary>
        public void DeleteModifyActionSequence(int modificationId, Guid modifyActionSequenceId)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteModifyActionSequence", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionSequenceId", modifyActionSequenceId },
            });
        }

        #endregion

        #region execution sequences

        /// <summary>
        /// Returns the first column of the first row with a direct int cast. An empty result throws
        /// an indexing error, and this method makes no separate existence check of the kind
        /// GetModifyActionSequence performs.
        /// </summary>
        public int GetModifyActionSequenceCount(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionSequenceCount", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId }
            });

            return (int)dataSet.Tables[0].Rows[0][0];
        }

        /// <summary>
        /// When the sequence exists, three result sets are expected: the sequence row (_id,
        /// _site_id), its required sequence ids and its action ids. Tables 1 and 2 are read only
        /// once table 0 has a row.
        /// </summary>
        public ModifyActionSequenceData GetModifyActionSequence(int modificationId, Guid modifyActionSequenceId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionSequence", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@ModifyActionSequenceId", modifyActionSequenceId }
            });
            
            // No result sets means the modification is missing, which throws; a modification with
            // no such sequence returns null instead.
            if (dataSet.Tables.Count != 0)
            {
                if (dataSet.Tables[0].Rows.Count != 0)
                {
                    return new ModifyActionSequenceData
                    {
                        Id = (Guid)dataSet.Tables[0].Rows[0]["_id"],
                        SiteId = (int)dataSet.Tables[0].Rows[0]["_site_id"],
                        RequiredSequenceIds = dataSet.Tables[1].Rows.OfType<DataRow>()
                                                     .Select(dataRow => (Guid)dataRow["_required_id"])
                                                     .ToArray(),
                        ModifyActionIds = dataSet.Tables[2].Rows.OfType<DataRow>()
                                                 .Select(dataRow => (Guid)dataRow["_action_id"])
                                                 .ToArray()
                    };
                }
                else
                {
                    return null;
                }
            }
            else
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId}.");
            }
        }

        /// <summary>
        /// Three result sets are expected: the sequences, then dependency links as (_dependent_id,
        /// _required_id), then action links as (_sequence_id, _action_id). The output follows the
        /// order of the sequence rows, and ids inside each list keep their row order. Links whose
        /// sequence id has no sequence row are not returned.
        /// </summary>
        public ModifyActionSequenceData[] GetModifyActionSequences(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getModifyActionSequences", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId }
            });

            // Dependencies and actions are grouped by sequence id first, so each sequence row is
            // matched in one lookup; sequences with no rows get empty arrays.
            var sequenceDependencies = new Dictionary<Guid, List<Guid>>();

            foreach (DataRow row in dataSet.Tables[1].Rows)
            {
                // The link is stored under the dependent id, so each sequence's
                // RequiredSequenceIds lists the sequences it needs. For example, the row (B, A)
                // puts A into B's list.
                var dependentId = (Guid)row["_dependent_id"];
                var requiredId = (Guid)row["_required_id"];
                if (!sequenceDependencies.TryGetValue(dependentId, out var sequenceDependency))
                {
                    sequenceDependency = new List<Guid>();
                    sequenceDependencies.Add(dependentId, sequenceDependency);
                }
                sequenceDependency.Add(requiredId);
            }

            var sequenceActions = new Dictionary<Guid, List<Guid>>();

            foreach (DataRow row in dataSet.Tables[2].Rows)
            {
                var sequenceId = (Guid)row["_sequence_id"];
                var actionId = (Guid)row["_action_id"];
                if (!sequenceActions.TryGetValue(sequenceId, out var sequenceAction))
                {
                    sequenceAction = new List<Guid>();
                    sequenceActions.Add(sequenceId, sequenceAction);
                }
                sequenceAction.Add(actionId);
            }

            return dataSet.Tables[0].Rows.OfType<DataRow>()
                          .Select(dataRow => new ModifyActionSequenceData
                          {
                              Id = (Guid)dataRow["_id"],
                              SiteId = (int)dataRow["_site_id"],
                              RequiredSequenceIds = sequenceDependencies.TryGetValue((Guid)dataRow["_id"], out var requiredIds) ? requiredIds.ToArray() : Array.Empty<Guid>(),
                              ModifyActionIds = sequenceActions.TryGetValue((Guid)dataRow["_id"], out var actionIds) ? actionIds.ToArray() : Array.Empty<Guid>()
                          })
                          .ToArray();
        }

        #endregion

        #region execution plans

        /// <summary>
        /// The allowed current states are Created, Prepared and Scheduled, so a modification in any
        /// state outside that list gets the general Exception below. The result is read from the
        /// first row without a check, so an empty first table throws an indexing error instead.
        /// </summary>
        public void ClearExecutionPlan(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.clearExecutionPlan", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@CurrentStates", new[] { (int)ModificationState.Created, (int)ModificationState.Prepared, (int)ModificationState.Scheduled } },
                { "@NextState", (int)ModificationState.Created }
            });

            // The procedure returns a single flag telling whether the state change was applied;
            // false means the modification was not in an allowed state.
            if (CastValue<bool>(dataSet.Tables[0].Rows[0][0]))
            {
                notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
                return;
            }

            throw new Exception($"Wrong state of modification {modificationId}!");
        }

        /// <summary>
        /// Stores the first sequence ids and moves Prepared to Scheduled in one call; Prepared is
        /// the only allowed current state. Like ClearExecutionPlan, the method succeeds only when
        /// the procedure's first value casts to true.
        /// </summary>
        public void SetExecutionPlan(int modificationId, ModificationExecutionPlanData executionPlan)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.setExecutionPlan", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@FirstExecutionPlanSequenceIds", executionPlan.FirstModifyActionSequenceIds },
                { "@CurrentStates", new[] { (int)ModificationState.Prepared } },
                { "@NextState", (int)ModificationState.Scheduled }
            });

            if (CastValue<bool>(dataSet.Tables[0].Rows[0][0]))
            {
                notification.BroadcastNotify("welvanix.modifications.modificationsChanged", modificationId);
                return;
            }

            throw new Exception($"Wrong state of modification {modificationId}!");
        }

        /// <summary>
        /// Both tables are read by column position 0, not by name. Table 0 fills
        /// FirstModifyActionSequenceIds and table 1 fills ModifyActionSequenceIds, so the ids
        /// handed to SetExecutionPlan come back in the first list.
        /// </summary>
        public ModificationExecutionPlanData GetExecutionPlan(int modificationId)
        {
            using var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getExecutionPlan", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId }
            });

            // Fewer than two result sets, or no first sequences, are both reported as a missing
            // modification.
            if (dataSet.Tables.Count < 2 || dataSet.Tables[0].Rows.Count == 0)
            {
                throw new KeyNotFoundException($"No modification found for id {modificationId}.");
            }

            return new ModificationExecutionPlanData
            {
                FirstModifyActionSequenceIds = dataSet.Tables[0].Rows.OfType<DataRow>()
                                                      .Select(dataRow => (Guid)dataRow[0])
                                                      .ToArray(),

                ModifyActionSequenceIds = dataSet.Tables[1].Rows.OfType<DataRow>()
                                                 .Select(dataRow => (Guid)dataRow[0])
                                                 .ToArray()
            };
        }

        #endregion

        #endregion

        #endregion

        /// <summary>
        /// Turns three result sets into modification records: the modifications themselves, then
        /// scan links and analysis links keyed by _modification_id. Columns read through CastValue
        /// or GetUtcTime go through base-class helpers. All other columns are cast directly and
        /// must hold a non-null value of that type, or an InvalidCastException is raised.
        /// </summary>
        private ModificationInformationData[] getModificationInformation(DataSet dataSet)
        {
            // Groups link rows by modification id so each modification collects its scan or
            // analysis ids in one pass; ids are kept in row order and duplicates are kept.
            Dictionary<int, List<int>> BuildRelations(DataRowCollection rows, string relationColumnName)
            {
                var relation = new Dictionary<int, List<int>>();
                foreach (DataRow row in rows)
                {
                    var derivationId = (int)row["_modification_id"];
                    var dependencyId = (int)row[relationColumnName];
                    if (!relation.TryGetValue(derivationId, out var dependencies))
                    {
                        dependencies = new List<int>();
                        relation[derivationId] = dependencies;
                    }
                    dependencies.Add(dependencyId);
                }

                return relation;
            }

            // Table 1 links modifications to scans and table 2 links them to analyses;
            // modifications without links get empty arrays.
            var sourceRelations = BuildRelations(dataSet.Tables[1].Rows, "_scan_id");
            var resultRelations = BuildRelations(dataSet.Tables[2].Rows, "_analysis_id");

            var modificationsInformation = new List<ModificationInformationData>();
            foreach (var row in dataSet.Tables[0].Rows.OfType<DataRow>())
            {
                var modificationId = (int)row["_id"];
                modificationsInformation.Add(new ModificationInformationData
                {
                    ModificationId = modificationId,
                    ModificationMode = (int)row["_mode"],
                    AnalysisPipelineId = (Guid)row["_analysis_pipeline_id"],
                    ScanIds = sourceRelations.TryGetValue(modificationId, out var scanIds) ? scanIds.ToArray() : Array.Empty<int>(),
                    AnalysisIds = resultRelations.TryGetValue(modificationId, out var analysisIds) ? analysisIds.ToArray() : Array.Empty<int>(),
                    State = (int)row["_state"],
                    Result = (int)row["_result"],
                    UserId = (int)row["_user_id"],
                    UserCommentId = CastValue<long>(row["_user_comment_id"]),
                    UserComment = CastValue<string>(row["_user_comment"]),
                    CreateTime = GetUtcTime(row["_creation_time"]),
                    StartTime = GetUtcTime(row["_start_time"]),
                    ExecutionContextId = CastValue<Guid>(row["_execution_context_id"]),
                });
            }

            return modificationsInformation.ToArray();
        }

        private ModifyActionData[] getModifyActions(DataSet dataSet)
        {
            // The four result sets are passed in order to the shared reader in the base class.
            return GetModifyActions(dataSet.Tables[0].Rows, dataSet.Tables[1].Rows, dataSet.Tables[2].Rows, dataSet.Tables[3].Rows);
        }

        /// <summary>
        /// Translates the analysis query into SQL parts with MsSqlAnalysisQueryProcessor in the
        /// ModificationStorage scope, passing GetAnalyzerDatabaseId as a method group. The result
        /// is cast to MsSqlAnalysisQueryResult, so any other result type throws
        /// InvalidCastException. The WHERE results and the TOP text go to the procedure under the
        /// $$WHERE$$ and $$TOP$$ keys.
        /// </summary>
        private void setModificationQueryModifyActions(int modificationId, int[] analysisIds, StorageQueryData analysisQuery)
        {
            var analysisProcessor = new MsSqlAnalysisQueryProcessor(MsSqlAnalysisQueryProcessor.UsageScope.ModificationStorage, GetAnalyzerDatabaseId);
            var analysisResult = (MsSqlAnalysisQueryResult)analysisProcessor.ProcessQuery(analysisQuery.Query);
            // The row cap is the smaller of the page size and the licence limit; with neither set,
            // both fall back to int.MaxValue and no TOP clause is added.
            var remainingModifyActionCount = Math.Min(analysisQuery.Paging?.Count ?? int.MaxValue, licenseStorage.GetIntValue("MaxModifyActionCount", int.MaxValue));

            // Examples: paging count 50 with licence 200 gives TOP 50. No paging with licence 200
            // gives TOP 200. No paging with a licence of 0 gives a minimum of 0, which is not
            // above 0, so the TOP text is empty.
            dataBaseCommandExecution.ExecuteCommand("technologies.setModificationQueryModifyActions", new Dictionary<string, object>
            {
                { "@ModificationId", modificationId },
                { "@AnalysisIds", analysisIds },
                { "$$WHERE$$", analysisResult.WhereResults },
                { "$$TOP$$", remainingModifyActionCount > 0 && remainingModifyActionCount < int.MaxValue ? $"TOP {remainingModifyActionCount}" : string.Empty }
            });
        }
    }
}
