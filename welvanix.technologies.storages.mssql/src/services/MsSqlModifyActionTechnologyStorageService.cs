/*
 * Converts modify actions between in-memory objects and database input rows for SQL Server
 * storage, and runs a periodic cleanup of old analysis and modification data.
 * PrepareModifyActionData flattens actions into caller-owned lists: actions, dependencies,
 * sources, relations and messages. It also fills two deduplicating lookup tables (URIs and account
 * references) whose contents persist across calls. GetModifyActions does the reverse, rebuilding
 * actions from four row collections whose child rows are grouped by action id, then recomputing
 * access-right categories. Analyzer name/id translations are cached in two concurrent dictionaries
 * filled lazily from database commands. The maintenance task calls one cleanup command twice with
 * different retention settings and logs the returned counts.
 */
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.storages.mssql.data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.storages.mssql.services {
    /// <summary>
    /// Base for modify-action storage services; relies on inherited members such as
    /// technologyConnectorRegistry, objectSerializer, hashing, dataBaseCommandExecution and the
    /// JSON helpers.
    /// </summary>
    public abstract class MsSqlModifyActionTechnologyStorageService : MsSqlAccessCategoryBasedTechnologyStorageService {
        protected readonly AccountReferenceEqualityComparer accountReferenceEqualityComparer = new AccountReferenceEqualityComparer();

        /// <summary>
        /// All ref collections must be non-null and are only appended to, so a caller can pass the
        /// same lists and dictionaries across several calls and keep one numbering. Actions
        /// repeating a ModifyActionId already seen in this call are skipped entirely; the id set is
        /// local, so repeats across separate calls are not detected.
        /// </summary>
        protected void PrepareModifyActionData(IEnumerable<ModifyActionData> modifyActions, Func<ModifyActionData, int> analysisIdCalculator, Func<ModifyActionData, int> modificationIdCalculator, ref List<InputModifyActionData> inputModifyActions, ref List<InputModifyActionDependencyData> inputModifyActionDependencies, ref List<InputModifyActionSourceData> inputModifyActionSources, ref List<InputModifyActionRelationData> inputModifyActionRelations, ref List<InputModifyActionMessageData> inputModifyActionMessages, ref Dictionary<AccountReferenceData, InputIdAccountReferenceData> relationAccountReferences, ref Dictionary<string, InputResourceReferenceData> inputUriIds) {
            HashSet<Guid> modifyActionIds = new HashSet<Guid>();

            foreach (ModifyActionData modifyAction in modifyActions) {
                if (modifyActionIds.Add(modifyAction.ModifyActionId)) {
                    foreach (ModifyActionParameterData modifyActionParameter in modifyAction.ActionParameters) {
                        // Clears every ACL entry's category before serializing, mutating the
                        // caller's objects. Stored parameters therefore never carry categories,
                        // and the hash computed here matches a stored hash for unchanged
                        // parameters; categories are recomputed on read by
                        // CalculateAccessRightCategories.
                        if (modifyActionParameter.Value is AccessControlListEntryData[] ace) {
                            foreach (AccessControlListEntryData accessControlListEntry in ace) {
                                accessControlListEntry.AccessRightCategoryId = 0;
                            }
                        }
                    }

                    // Fetched once per action and used further down to obtain the relation account
                    // references.
                    ITechnologyConnector technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(modifyAction.TechnologyId);

                    string actionParametersString = objectSerializer.Serialize(modifyAction.ActionParameters);
                    byte[] actionParametersHash = hashing.GenerateHash(actionParametersString);

                    string modificationParametersString;
                    // No prior hash, or an identical one, means the parameters are still as
                    // analysed: they are stored as analysis text plus hash. Otherwise they changed
                    // after analysis, so the analysis text and hash are dropped and the current
                    // parameters go only into ModificationParameters as JSON. GetModifyActions
                    // prefers that column on read.
                    if (modifyAction.ParametersHash == null || actionParametersHash.SequenceEqual(modifyAction.ParametersHash)) {
                        modificationParametersString = null;
                    } else {
                        actionParametersString = null;
                        actionParametersHash = null;
                        modificationParametersString = SerializeToJson(modifyAction.ActionParameters);
                    }

                    // URIs are deduplicated across all actions with 1-based ids: an empty
                    // dictionary gives the first URI id 1 and the next new one id 2. The ClaimId
                    // comes from the first action that introduced the URI.
                    if (!inputUriIds.TryGetValue(modifyAction.ChangedObjectUri, out InputResourceReferenceData inputUri)) {
                        inputUri = new InputResourceReferenceData {
                            InputId = inputUriIds.Count + 1,
                            ClaimId = modifyAction.ClaimId,
                            UriHash = hashing.GenerateHash(modifyAction.ChangedObjectUri),
                            Uri = modifyAction.ChangedObjectUri
                        };
                        inputUriIds.Add(modifyAction.ChangedObjectUri, inputUri);
                    }

                    ModifyActionData cModifyAction = modifyAction;

                    inputModifyActions.Add(new InputModifyActionData {
                        Id = cModifyAction.ModifyActionId,
                        AnalysisId = analysisIdCalculator(cModifyAction),
                        ModificationId = modificationIdCalculator(cModifyAction),
                        ClaimId = cModifyAction.ClaimId,
                        TechnologyId = cModifyAction.TechnologyId,
                        SystemEntryPointId = cModifyAction.SystemEntryPointId,
                        ActionId = cModifyAction.ActionId,
                        AnalyzerId = string.IsNullOrEmpty(cModifyAction.SourceAnalyzer) ? 0 : GetAnalyzerDatabaseId(cModifyAction.SourceAnalyzer),
                        InputResourceReferenceId = inputUri.InputId,
                        ParametersHash = actionParametersHash,
                        ActionParameters = ReplaceSerializedTypeNamesWithIds(actionParametersString),
                        ModificationParameters = modificationParametersString,
                        IsComputed = (cModifyAction.SourceModifyActionIds?.Length ?? 0) > 0
                    });

                    // A null dependency map or source array is treated as empty, so such actions
                    // simply add no child rows.
                    foreach (KeyValuePair<Guid, Guid> requiredModifyAction in cModifyAction.RequiredModifyActions ?? new Dictionary<Guid, Guid>()) {
                        inputModifyActionDependencies.Add(new InputModifyActionDependencyData {
                            DependentActionId = cModifyAction.ModifyActionId,
                            RequiredActionId = requiredModifyAction.Key,
                            VariableId = requiredModifyAction.Value
                        });
                    }

                    foreach (Guid sourceModifyActionId in cModifyAction.SourceModifyActionIds ?? Array.Empty<Guid>()) {
                        inputModifyActionSources.Add(new InputModifyActionSourceData {
                            ActionId = cModifyAction.ModifyActionId,
                            SourceActionId = sourceModifyActionId
                        });
                    }

                    // Account references are deduplicated by the dictionary's key comparison.
                    // Unlike URI ids, these ids are 0-based (Count before Add), so the first
                    // reference gets 0. Every relation written here uses RelationKind 1.
                    foreach (AccountReferenceData modifyActionRelationAccountReference in technologyConnector.AnalysisConnector.GetModifyActionRelationAccountReferences(cModifyAction)) {
                        if (!relationAccountReferences.TryGetValue(modifyActionRelationAccountReference, out InputIdAccountReferenceData inputAccountReference)) {
                            inputAccountReference = new InputIdAccountReferenceData {
                                Id = relationAccountReferences.Count,
                                Hash = GetAccountReferenceHash(modifyActionRelationAccountReference),
                                Reference = modifyActionRelationAccountReference.Id,
                                Type = modifyActionRelationAccountReference.Type,
                                ClaimId = modifyActionRelationAccountReference.ClaimId
                            };
                            relationAccountReferences.Add(modifyActionRelationAccountReference, inputAccountReference);
                        }

                        inputModifyActionRelations.Add(new InputModifyActionRelationData {
                            ModifyActionId = cModifyAction.ModifyActionId,
                            InputRelationId = inputAccountReference.Id,
                            RelationKind = 1
                        });
                    }

                    // ItemOrder restarts at 0 for each action and keeps the order of Explanations.
                    // A positive explanation id serializes Parameters; otherwise the Strings
                    // dictionary is serialized, matching what GetModifyActions expects when
                    // reading.
                    int explanationOrder = 0;
                    foreach (LanguageStringData explanation in cModifyAction.Explanations ?? Array.Empty<LanguageStringData>()) {
                        inputModifyActionMessages.Add(new InputModifyActionMessageData {
                            ModifyActionId = cModifyAction.ModifyActionId,
                            ItemOrder = explanationOrder++,
                            MessageId = explanation.Id,
                            MessageParameters = SerializeToJson((explanation.Id > 0) ? (object)explanation.Parameters : explanation.Strings)
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Each child row collection must have rows for the same action adjacent: a group is closed
        /// when the action id changes. An action whose rows reappear after another action's rows
        /// would be added twice and make Dictionary.Add throw. Actions without child rows get empty
        /// collections, never null.
        /// </summary>
        protected ModifyActionData[] GetModifyActions(System.Data.DataRowCollection actionDataRows, System.Data.DataRowCollection dependencyDataRows, System.Data.DataRowCollection sourceDataRows, System.Data.DataRowCollection explanationDataRows) {
            List<ModifyActionData> modifyActions = new List<ModifyActionData>();

            Dictionary<Guid, Dictionary<Guid, Guid>> requiredModifyActionsDictionary = new Dictionary<Guid, Dictionary<Guid, Guid>>();
            Dictionary<Guid, Guid[]> sourceModifyActionsDictionary = new Dictionary<Guid, Guid[]>();
            Dictionary<Guid, LanguageStringData[]> explanationsDictionary = new Dictionary<Guid, LanguageStringData[]>();

            List<LanguageStringData> explanations = new List<LanguageStringData>();

            Dictionary<Guid, Guid> dependencies = new Dictionary<Guid, Guid>();
            List<Guid> sources = new List<Guid>();

            Guid lastId = Guid.Empty;
            foreach (System.Data.DataRow dependencyDataRow in dependencyDataRows) {
                Guid actionId = (Guid)dependencyDataRow["_dependent_action_id"];
                // Grouping trace for dependent ids A, A, B: the third row stores A's dictionary
                // and starts a new one for B, and B is stored after the loop. Guid.Empty is the
                // "no group yet" marker.
                if (actionId != lastId && lastId != Guid.Empty) {
                    requiredModifyActionsDictionary.Add(lastId, dependencies);
                    // A fresh dictionary is required because the previous instance is now held in
                    // requiredModifyActionsDictionary; the source and explanation lists can be
                    // reused since ToArray copies them.
                    dependencies = new Dictionary<Guid, Guid>();
                }

                // Two rows with the same required action id for one dependent action would throw
                // on Add.
                dependencies.Add((Guid)dependencyDataRow["_required_action_id"], (Guid)dependencyDataRow["_required_variable_id"]);
                lastId = actionId;
            }
            // Flushes the last group; skipped when there were no rows at all.
            if (lastId != Guid.Empty) {
                requiredModifyActionsDictionary.Add(lastId, dependencies);
            }

            lastId = Guid.Empty;
            foreach (System.Data.DataRow sourceDataRow in sourceDataRows) {
                Guid actionId = (Guid)sourceDataRow["_action_id"];
                if (actionId != lastId && lastId != Guid.Empty) {
                    sourceModifyActionsDictionary.Add(lastId, sources.ToArray());
                    sources.Clear();
                }

                sources.Add((Guid)sourceDataRow["_source_action_id"]);
                lastId = actionId;
            }
            if (lastId != Guid.Empty) {
                sourceModifyActionsDictionary.Add(lastId, sources.ToArray());
                sources.Clear();
            }

            lastId = Guid.Empty;
            foreach (System.Data.DataRow explanationDataRow in explanationDataRows) {
                Guid actionId = (Guid)explanationDataRow["_action_id"];
                if (actionId != lastId && lastId != Guid.Empty) {
                    explanationsDictionary.Add(lastId, explanations.ToArray());
                    explanations.Clear();
                }

                // The explanation id selects the JSON shape: positive ids read an object array of
                // parameters, id 0 reads a string dictionary, and negative ids get neither.
                int explanationId = (int)explanationDataRow["_explanation_id"];
                explanations.Add(new LanguageStringData {
                    Id = explanationId,
                    Parameters = (explanationId > 0) ? DeserializeFromJson<object[]>((string)explanationDataRow["_explanation_parameters"]) : null,
                    Strings = (explanationId == 0) ? DeserializeFromJson<Dictionary<string, string>>((string)explanationDataRow["_explanation_parameters"]) : null
                });
                lastId = actionId;
            }
            if (lastId != Guid.Empty) {
                explanationsDictionary.Add(lastId, explanations.ToArray());
                explanations.Clear();
            }

            foreach (System.Data.DataRow actionDataRow in actionDataRows) {
                Guid modifyActionId = (Guid)actionDataRow["_modify_action_id"];
                int technologyId = (int)actionDataRow["_technology_id"];
                string actionParametersString = CastValue<string>(actionDataRow["_analysis_parameters"]);
                string modificationParametersString = CastValue<string>(actionDataRow["_modification_parameters"]);

                ModifyActionData modifyAction = new ModifyActionData {
                    AnalysisId = (int)actionDataRow["_analysis_id"],
                    ModifyActionId = modifyActionId,
                    ClaimId = (int)actionDataRow["_claim_id"],
                    TechnologyId = technologyId,
                    ActionId = (int)actionDataRow["_action_id"],
                    SystemEntryPointId = (int)actionDataRow["_system_entry_point_id"],
                    SourceAnalyzer = GetAnalyzerId((int)actionDataRow["_analyzer_id"]),
                    ChangedObjectUri = (string)actionDataRow["_uri"],
                    ParametersHash = actionDataRow["_parameters_hash"] as byte[],
                    ActionParameters = CalculateAccessRightCategories(technologyId, DeserializeFromJson<ModifyActionParameterData[]>(modificationParametersString ?? actionParametersString)),
                    RequiredModifyActions = requiredModifyActionsDictionary.TryGetValue(modifyActionId, out Dictionary<Guid, Guid> md) ? md : new Dictionary<Guid, Guid>(),
                    SourceModifyActionIds = sourceModifyActionsDictionary.TryGetValue(modifyActionId, out Guid[] mai) ? mai : Array.Empty<Guid>(),
                    Explanations = explanationsDictionary.TryGetValue(modifyActionId, out LanguageStringData[] es) ? es : Array.Empty<LanguageStringData>()
                };

                modifyActions.Add(modifyAction);
            }

            return modifyActions.ToArray();
        }

        /// <summary>
        /// Works in place and returns the same array; null or empty input is returned before any
        /// connector or category lookup.
        /// </summary>
        protected ModifyActionParameterData[] CalculateAccessRightCategories(int technologyId, ModifyActionParameterData[] modifyActionParameters) {
            if (modifyActionParameters == null || modifyActionParameters.Length == 0) {
                return modifyActionParameters;
            }

            ITechnologyConnector technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(technologyId);
            // Fetched once per call and shared by every ACL entry in the array.
            Dictionary<string, AccessRightCategoryData> accessRightCategories = GetAccessRightCategories();

            foreach (ModifyActionParameterData modifyActionParameter in modifyActionParameters) {
                if (modifyActionParameter.Value is AccessControlListEntryData[] ace) {
                    foreach (AccessControlListEntryData accessControlListEntry in ace) {
                        // A failing entry is logged and keeps whatever category it was
                        // deserialized with, and the remaining entries are still processed.
                        try {
                            accessControlListEntry.AccessRightCategoryId = technologyConnector.AccessRightConnector.CalculateCategory(accessRightCategories, accessControlListEntry);
                        } catch (Exception ex) {
                            LogError($"Error while calculating access right category: {ex}");
                        }
                    }
                }
            }

            return modifyActionParameters;
        }

        /// <summary>
        /// Name-to-id cache compares names case-insensitively; the reverse cache below is keyed by
        /// database id. The two are filled independently and never evicted. As with any
        /// ConcurrentDictionary.GetOrAdd, the factory can run more than once for one key under
        /// concurrent calls.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> analyzerIds = new System.Collections.Concurrent.ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> analyzerDatabaseIds = new System.Collections.Concurrent.ConcurrentDictionary<int, string>();

        /// <summary>
        /// On a cache miss, runs the get-or-add command and takes the first column of the first row
        /// of the first returned table as the id.
        /// </summary>
        protected int GetAnalyzerDatabaseId(string analyzerId) {
            return analyzerIds.GetOrAdd(analyzerId, name => {
                using System.Data.DataSet dataSet = dataBaseCommandExecution.QueryCommand("technologies.getOrAddAnalyzerId", new Dictionary<string, object> {
                    { "@AnalyzerId", name }
                });
                return (int)dataSet.Tables[0].Rows[0][0];
            });
        }

        protected string GetAnalyzerId(int analyzerDatabaseId) {
            // Zero or negative ids mean no analyzer, matching the 0 written for an empty analyzer
            // name.
            if (analyzerDatabaseId <= 0) {
                return null;
            }

            return analyzerDatabaseIds.GetOrAdd(analyzerDatabaseId, id => {
                using System.Data.DataSet dataSet = dataBaseCommandExecution.QueryCommand("technologies.getAnalyzerId", new Dictionary<string, object> {
                    { "@AnalyzerId", id }
                });
                return (string)dataSet.Tables[0].Rows[0][0];
            });
        }
    }

    /// <summary>
    /// Scheduled maintenance task that removes outdated analysis and modification data through one
    /// database command.
    /// </summary>
    public sealed class MsSqlRemoveOldAnalysisAndModificationsMaintenanceTaskService : welvanix.core.framework.services.maintenance.MaintenanceTaskService {
        #region Configurable properties

        public override welvanix.core.framework.constants.maintenance.MaintenanceTaskPriority Priority => welvanix.core.framework.constants.maintenance.MaintenanceTaskPriority.RemoveOutdatedData;

        /// <summary>
        /// Clamps the configured hour to 0..23, so 30 becomes 23 and -2 becomes 0. The default is
        /// 1, but with no configuration at all the result is 0.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.analysesAndModifications.localTimeExecutionHour", 1) ?? 0));

        /// <summary>
        /// Runs at startup only when configured; false if configuration is missing.
        /// </summary>
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.analysesAndModifications.executeOnStartup", false) ?? false;

        #endregion

        /// <summary>
        /// Injected by the framework at the Activate run level; Execute depends on it being set.
        /// </summary>
        [welvanix.core.framework.attributes.InjectedService(RunLevel.Activate)]
        private IDataBaseCommandExecution dataBaseCommandExecution;

        /// <summary>
        /// Two independent cleanup passes with different retention days and removable modification
        /// mode values. Each pass catches its own errors, so the second still runs if the first
        /// fails.
        /// </summary>
        protected override void Execute() {
            executeSqlCommand("ManualCleanup", 365, new int[] { 258 });
            executeSqlCommand("AutomaticCleanup, ScheduledCleanup, ScriptedCleanup", 183, new int[] { 2050, 514, 1026 });
        }

        /// <summary>
        /// Each pass caps work at 1000 deleted modify actions and 60 minutes. The command is
        /// expected to return one summary row of removed and total counts, which the log message
        /// reads by column name.
        /// </summary>
        private void executeSqlCommand(string modeText, int maxDataDays, int[] removableModificationModes) {
            try {
                LogInfo($"Starting database maintenance (remove old analyses and modifications for {modeText}) ...");
                using System.Data.DataSet dataSet = dataBaseCommandExecution.QueryCommand("technologies.removeOldAnalysisAndModifyData", new Dictionary<string, object> {
                    { "@MaxDataDays", maxDataDays },
                    { "@RemovableModificationModes", removableModificationModes },
                    { "@MaxModifyActionDeleteCount", 1000 },
                    { "@MaxExecutionMinutes", 60 }
                });
                // Aligned table of removed/old counts for four data types, all read from the first
                // row of the first result table.
                LogInfo($"Database maintenance (remove old analyses and modifications for {modeText}) finished.{Environment.NewLine}Data type                  Removed / Total{Environment.NewLine}Analysis results           {dataSet.Tables[0].Rows[0]["_removed_analysis_result_count"]} / {dataSet.Tables[0].Rows[0]["_old_analysis_result_count"]}{Environment.NewLine}Analysis analyzer results  {dataSet.Tables[0].Rows[0]["_removed_analysis_analyzer_result_count"]} / {dataSet.Tables[0].Rows[0]["_old_analysis_analyzer_result_count"]}{Environment.NewLine}Modify actions             {dataSet.Tables[0].Rows[0]["_removed_modify_action_count"]} / {dataSet.Tables[0].Rows[0]["_old_modify_action_count"]}{Environment.NewLine}Modify results             {dataSet.Tables[0].Rows[0]["_removed_modify_result_count"]} / {dataSet.Tables[0].Rows[0]["_old_modify_result_count"]}");
            } catch (Exception ex) {
                // Errors, including a missing summary row while formatting the log, are only
                // logged and never rethrown to the scheduler.
                LogError($"Database maintenance (remove old analyses and modifications for {modeText}): {ex}");
            }
        }
    }
}
