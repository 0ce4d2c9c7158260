/*
 * Stores analysis runs and their per-resource results in SQL Server through stored procedures, and
 * rebuilds them as object graphs when read. The id returned by CreateAnalysis is passed to the
 * other write methods. SetAnalysisAnalyzerIds and WriteObjectAnalysisResult fill the analysis,
 * RemoveFinishedModifyActions prunes actions, and CloseAnalysis computes statistics and URI orders
 * before marking the analysis closed. WriteObjectAnalysisResult flattens results, messages,
 * analyzer results, actions and hints into rows linked by ids that are local to one batch, and
 * sends them in one call. ReadChildrenObjectAnalysisResults and QueryAnalysisResults both rebuild
 * results through getObjectAnalysisResults from nine tables at fixed indexes. GetQueryCounters and
 * GetStatistics sum counters, either from stored per-analysis statistics or from filtered queries.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.statistics;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.statistics;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.threads;
using welvanix.core.storages.mssql.extensions;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace welvanix.technologies.storages.mssql.services
{
    /// <summary>
    /// Persists and reads analysis results through stored procedures. Results are written in one
    /// batch per call, and read back by rebuilding object graphs from multi-table result sets.
    /// </summary>
    public sealed class MsSqlAnalysisStorageService:MsSqlModifyActionTechnologyStorageService,IAnalysisResultWriteStorage,IFeature,IAnalysisResultReadStorage,IStatisticsSource
    {
        /// <summary>
        /// Read only for the storages.analysis.calculateAnalysisStatistics switch, in CloseAnalysis
        /// and in GetQueryCounters. Both pass true as the fallback value.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private readonly IApplicationConfiguration _applicationConfiguration=null;
        /// <summary>
        /// Only CloseAnalysis uses this provider, to delete the context tied to the analysis being
        /// closed.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private readonly IUniqueIdProvider _uniqueIdProvider=null;

        #region IFeature Implementation
        /// <summary>
        /// One instance is registered under two names, one for the read-storage role and one for
        /// the write-storage role that this class implements.
        /// </summary>
        protected override string[] ServiceNames { get; }=[ "welvanix.analyzer.analysisReadStorage", "welvanix.analyzer.analysisWriteStorage" ];
        #endregion

        #region IInitialization Implementation
        /// <summary>
        /// Used only in GetStatistics. It maps the requested analyzer id strings to database ids,
        /// and it supplies the full map that is reversed to turn database ids back into strings.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerStorage _analyzerStorage=null;
        /// <summary>
        /// Drives GetStatistics. A calculation is started, fed one counter for each interval row,
        /// and finished with the overall total from table 0.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IStatisticsCalculator _statisticsCalculator=null;
        /// <summary>
        /// Used only in GetStatistics to look up each analyzer's risk category. An analyzer it
        /// returns nothing for gets category 0.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry _analyzerInformationRegistry=null;
        #endregion

        #region Private Methods

        /// <summary>
        /// Calculates statistics for given analysis.
        /// </summary>
        /// <param name="analysisId">Id of analysis for which are statistics calculated</param>
        private void calculateAnalysisStatistics(Int32 analysisId)
        {
            // The timestamp is sent as Ticks of the current UTC time, which are 100-nanosecond
            // units since year 1, not as a DateTime. This differs from the start and end times
            // sent by CreateAnalysis and CloseAnalysis. Called from CloseAnalysis,
            // CalculateAnalysisStatistics and GetQueryCounters.
            dataBaseCommandExecution.ExecuteCommand("technologies.calculateAnalysisStatistics",
                new Dictionary<string,Object>
                {
                    ["@AnalysisId"]=analysisId,
                    ["@TimeStamp"]=currentTime.GetCurrentUtcTime().Ticks,
                });
        }

        /// <summary>
        /// Builds results from a result set whose tables are fixed by index: 0 objects, 1 messages,
        /// 2 analyzer results, 3 modify actions, 4 action dependencies, 5 action sources, 6 action
        /// explanations, 7 hints, 8 hint explanations. Tables are consumed leaf-first, so every
        /// lookup dictionary is complete before the rows that reference it are built. Reordering
        /// the loops would leave references empty.
        /// </summary>
        private ResourceAnalysisResultData[] getObjectAnalysisResults(DataSet dataSet)
        {
            // Filled only by the final loop over table 0, so the returned array follows the row
            // order of that table.
            List<ResourceAnalysisResultData> objectAnalysisResults=new();

            // Warning and error message arrays, keyed by object result id. That id is _result_id
            // in table 1 and _id in table 0.
            Dictionary<Int64,LanguageStringData[]> analyzerResultWarningMessages=new();
            Dictionary<Int64,LanguageStringData[]> analyzerResultErrorMessages=new();
            // Maps an object result id to a dictionary from analyzer id string to its analyzer
            // result. The last loop attaches it as AnalyzerResults.
            Dictionary<Int64,Dictionary<String,AnalyzerResultData>> analysisObjectAnalyzerResults=new();
            // Hints from table 7, keyed by analyzer result id.
            Dictionary<Int64,List<AnalyzerHintData>> analysisObjectAnalyzerResultHints=new();
            // Explanation strings keyed by hint row id. That id is _analyzer_hint_id in table 8
            // and _id in table 7.
            Dictionary<Int64,LanguageStringData[]> analyzerHintMessages=new();
            // Modify actions from table 3, keyed by analyzer result id. That id is
            // _analyzer_result_id there and _id in table 2.
            Dictionary<Int64,List<ModifyActionData>> analyzerResultModifyActions=new();
            // Maps a dependent action id to a dictionary from required action id to required
            // variable id.
            Dictionary<Guid,Dictionary<Guid,Guid>> modifyActionDependencies=new();
            // Source action ids for each action, from table 5.
            Dictionary<Guid,Guid[]> modifyActionSources=new();
            // Explanation strings for each action, from table 6.
            Dictionary<Guid,LanguageStringData[]> modifyActionExplanations=new();

            // Scratch buffer for explanation groups, shared by tables 6 and 8. Each group is
            // copied out with ToArray before the buffer is cleared, so no stored array shares it.
            List<LanguageStringData> languageStrings=[];
            // Buffers for the current message group of table 1, one list per severity.
            List<LanguageStringData> warningLanguageStrings=[];
            List<LanguageStringData> errorLanguageStrings=[];
            // Holds the current table 4 group. After each flush it is replaced, not cleared.
            Dictionary<Guid,Guid> requiredModifyActions=[];
            // Source ids of the current table 5 group, copied with ToArray at each flush.
            List<Guid> sourceModifyActionIds=[];
            // Key of the group being collected in tables 4, 5 and 6. It is reset to Guid.Empty
            // before each of those loops.
            Guid previousResultId=Guid.Empty;

            // Rows must come grouped by dependent action id. A group is flushed when the id
            // changes, and Add throws if an id shows up again in a later group. Guid.Empty marks
            // "no group yet".
            foreach(DataRow dataRow in dataSet.Tables[4].Rows)
            {
                Guid fromModifyActionId=(Guid)dataRow["_dependent_action_id"];
                // Example: rows (A, r1), (A, r2), (B, r3) store A with {r1, r2} when B is first
                // seen, and B with {r3} after the loop.
                if(fromModifyActionId!=previousResultId && previousResultId!=Guid.Empty)
                {
                    // A fresh dictionary is assigned instead of clearing, because the flushed one
                    // is now owned by modifyActionDependencies.
                    modifyActionDependencies.Add(previousResultId,requiredModifyActions);
                    requiredModifyActions=[];
                }
                // Because this uses the indexer, a required action id that repeats within one
                // group keeps only the last variable id.
                requiredModifyActions[(Guid)dataRow["_required_action_id"]]=(Guid)dataRow["_required_variable_id"];
                previousResultId=fromModifyActionId;
            }
            // Flushes the last group, which the loop never closes itself. An empty table adds
            // nothing.
            if(previousResultId!=Guid.Empty)
                modifyActionDependencies[previousResultId]=requiredModifyActions;

            // Table 5 is grouped by _action_id in the same way, and one action can list several
            // source actions.
            previousResultId=Guid.Empty;
            foreach(DataRow dataRow in dataSet.Tables[5].Rows)
            {
                Guid sourceModifyActionId=(Guid)dataRow["_action_id"];
                if(sourceModifyActionId!=previousResultId && previousResultId!=Guid.Empty)
                {
                    // ToArray copies the collected ids, so the shared list can be cleared and
                    // reused for the next group.
                    modifyActionSources[previousResultId]=sourceModifyActionIds.ToArray();
                    sourceModifyActionIds.Clear();
                }
                sourceModifyActionIds.Add((Guid)dataRow["_source_action_id"]);
                previousResultId=sourceModifyActionId;
            }
            if(previousResultId!=Guid.Empty)
            {
                // Flushes the last source group, which the loop itself never closes. Clearing
                // leaves the buffer empty for any later use.
                modifyActionSources[previousResultId]=sourceModifyActionIds.ToArray();
                sourceModifyActionIds.Clear();
            }

            previousResultId=Guid.Empty;
            // Rows must be grouped by action id, in the same way as table 4.
            foreach(DataRow dataRow in dataSet.Tables[6].Rows)
            {
                Guid modifyActionId=(Guid)dataRow["_action_id"];
                if(modifyActionId!=previousResultId && previousResultId!=Guid.Empty)
                {
                    // Example: rows (A, e1), (A, e2), (B, e3) give A two explanations once B is
                    // reached. B gets its one explanation after the loop.
                    modifyActionExplanations[previousResultId]=languageStrings.ToArray();
                    languageStrings.Clear();
                }
                // The value is unboxed as Int32, so the column must be an int. A null or a value
                // of another type throws InvalidCastException.
                Int32 explanationId=(Int32)dataRow["_explanation_id"];
                // A positive explanation id carries a JSON parameter array. Zero or negative
                // carries a JSON dictionary of literal strings. This mirrors how hint explanations
                // are written in WriteObjectAnalysisResult.
                if(explanationId>0)
                {
                    languageStrings.Add
                    (
                        new()
                        {
                            Id=explanationId,
                            Parameters=DeserializeFromJson<Object[]>((String)dataRow["_explanation_parameters"]),
                        }
                    );
                }
                else
                {
                    languageStrings.Add
                    (
                        new()
                        {
                            Id=explanationId,
                            Strings=DeserializeFromJson<Dictionary<String,String>>((String)dataRow["_explanation_parameters"]),
                        }
                    );
                }
                previousResultId=modifyActionId;
            }
            if(previousResultId!=Guid.Empty)
            {
                // Flushes the last action's explanations. The clear matters because
                // languageStrings is reused for table 8.
                modifyActionExplanations[previousResultId]=languageStrings.ToArray();
                languageStrings.Clear();
            }

            // Actions are bucketed by analyzer result id. Their dependencies, sources and
            // explanations come from the dictionaries built above, and an empty array is used when
            // an action has none.
            foreach(DataRow dataRow in dataSet.Tables[3].Rows)
            {
                // Actions that share an analyzer result collect in the row order of table 3.
                Int64 analyzerResultId=(Int64)dataRow["_analyzer_result_id"];
                if(!analyzerResultModifyActions.TryGetValue(analyzerResultId,out List<ModifyActionData> modifyActions))
                {
                    modifyActions=[];
                    analyzerResultModifyActions[analyzerResultId]=modifyActions;
                }

                Guid modifyActionId=(Guid)dataRow["_modify_action_id"];
                Int32 technologyId=(Int32)dataRow["_technology_id"];
                // Modification parameters take priority. When that value is null, the analysis
                // parameters are deserialized instead, and the result passes through
                // CalculateAccessRightCategories for the action's technology.
                String analysisParameters=CastValue<String>(dataRow["_analysis_parameters"]);
                String modificationParameters=CastValue<String>(dataRow["_modification_parameters"]);
                // change access rights to include supplied access right categories

                modifyActions.Add
                (
                    new()
                    {
                        AnalysisId=(Int32)dataRow["_analysis_id"],
                        ModifyActionId=modifyActionId,
                        ClaimId=(Int32)dataRow["_claim_id"],
                        TechnologyId=technologyId,
                        ActionId=(Int32)dataRow["_action_id"],
                        SystemEntryPointId=(Int32)dataRow["_system_entry_point_id"],
                        SourceAnalyzer=GetAnalyzerId((Int32)dataRow["_analyzer_id"]),
                        ChangedObjectUri=(String)dataRow["_uri"],
                        ParametersHash=CastValue<Byte[]>(dataRow["_parameters_hash"]),
                        ActionParameters=CalculateAccessRightCategories(technologyId,DeserializeFromJson<ModifyActionParameterData[]>(modificationParameters??analysisParameters)),
                        RequiredModifyActions=modifyActionDependencies.TryGetValue(modifyActionId,out Dictionary<Guid,Guid> value1)?value1:[],
                        SourceModifyActionIds=modifyActionSources.TryGetValue(modifyActionId,out Guid[] value2)?value2:[],
                        Explanations=modifyActionExplanations.TryGetValue(modifyActionId,out LanguageStringData[] value3)?value3:[],
                    }
                );
            }

            // languageStrings is reused here. It is empty at this point because every explanation
            // group above was cleared after being flushed. Hint ids start above zero, so 0 means
            // "no group yet".
            Int64 analyzerResultHintId=0;
            // Table 8 must be grouped by hint id. Each explanation is decoded with the same rule
            // as table 6: a positive id gives parameters and any other id gives literal strings.
            foreach(DataRow dataRow in dataSet.Tables[8].Rows)
            {
                Int64 currentAnalyzerResultHintId=(Int64)dataRow["_analyzer_hint_id"];
                if(currentAnalyzerResultHintId!=analyzerResultHintId && analyzerResultHintId>0)
                {
                    analyzerHintMessages[analyzerResultHintId]=languageStrings.ToArray();
                    languageStrings.Clear();
                }
                Int32 explanationId=(Int32)dataRow["_explanation_id"];
                if(explanationId>0)
                {
                    languageStrings.Add
                    (
                        new()
                        {
                            Id=explanationId,
                            Parameters=DeserializeFromJson<Object[]>((String)dataRow["_explanation_parameters"]),
                        }
                    );
                }
                else
                {
                    languageStrings.Add
                    (
                        new()
                        {
                            Id=explanationId,
                            Strings=DeserializeFromJson<Dictionary<String,String>>((String)dataRow["_explanation_parameters"]),
                        }
                    );
                }
                analyzerResultHintId=currentAnalyzerResultHintId;
            }
            if(analyzerResultHintId>0)
            {
                // Flushes the last hint's explanations and empties the shared buffer.
                analyzerHintMessages[analyzerResultHintId]=languageStrings.ToArray();
                languageStrings.Clear();
            }

            // Hint explanations are keyed by the hint row's _id, not by its analyzer result id.
            foreach(DataRow dataRow in dataSet.Tables[7].Rows)
            {
                // This _id is the value that table 8 calls _analyzer_hint_id. A hint without
                // explanation rows gets an empty array.
                Int64 id=(Int64)dataRow["_id"];
                Int64 analyzerResultId=(Int64)dataRow["_analyzer_result_id"];
                // Hints collect per analyzer result in the row order of table 7.
                if(!analysisObjectAnalyzerResultHints.TryGetValue(analyzerResultId,out List<AnalyzerHintData> analyzerResultHints))
                {
                    analyzerResultHints=[];
                    analysisObjectAnalyzerResultHints[analyzerResultId]=analyzerResultHints;
                }

                // Hint parameters are read with objectSerializer, not DeserializeFromJson, because
                // they are written with objectSerializer.Serialize in WriteObjectAnalysisResult.
                analyzerResultHints.Add
                (
                    new()
                    {
                        TechnologyId=(Int32)dataRow["_technology_id"],
                        HintId=(Int32)dataRow["_hint_id"],
                        SystemEntryPointId=(Int32)dataRow["_system_entry_point_id"],
                        SourceAnalyzer=GetAnalyzerId((Int32)dataRow["_analyzer_id"]),
                        ObjectUri=(String)dataRow["_uri"],
                        Explanations=analyzerHintMessages.TryGetValue(id,out LanguageStringData[] explanations)?explanations:[],
                        HintParameters=objectSerializer.Deserialize<Dictionary<String,Object>>((String)dataRow["_hint_parameters"]),
                    }
                );
            }

            // Analyzer results are keyed by analyzer id within each object result. A repeated
            // analyzer for the same object merges its actions and hints into the existing entry
            // instead of adding a second one.
            foreach(DataRow dataRow in dataSet.Tables[2].Rows)
            {
                // The row id is read as Int32 and widened to Int64 for the lookups into the action
                // and hint maps, which use Int64 keys.
                Int32 analyzerResultId=(Int32)dataRow["_id"];
                Int64 objectAnalysisResultId=(Int64)dataRow["_result_id"];
                if(!analysisObjectAnalyzerResults.TryGetValue(objectAnalysisResultId,out Dictionary<String,AnalyzerResultData> analyzerResults))
                {
                    analyzerResults=[];
                    analysisObjectAnalyzerResults[objectAnalysisResultId]=analyzerResults;
                }
                // The database analyzer id is turned back into its string id, which is the key
                // inside each object's analyzer map.
                String analyzerId=GetAnalyzerId((Int32)dataRow["_analyzer_id"]);
                if(analyzerResults.TryGetValue(analyzerId,out AnalyzerResultData value))
                {
                    // A merge adds only actions and hints. The Id, ChildrenResultCount and
                    // Description of the first row for that analyzer are kept.
                    value.Actions=value.Actions.AddActions((analyzerResultModifyActions.TryGetValue(analyzerResultId,out List<ModifyActionData> modifyActions)?modifyActions.ToArray():[]));
                    value.Hints=value.Hints.AddRange((analysisObjectAnalyzerResultHints.TryGetValue(analyzerResultId,out List<AnalyzerHintData> analyzerResultHints)?analyzerResultHints.ToArray():[]));
                }
                else
                {
                    // Description parameters are always decoded as a parameter array. Explanations
                    // have a literal-string branch, but descriptions do not.
                    analyzerResults.Add
                    (
                        analyzerId,
                        new()
                        {
                            Id=analyzerResultId,
                            ChildrenResultCount=(Int32)dataRow["_children_result_count"],
                            Description=new LanguageStringData
                            {
                                Id=(Int32)dataRow["_description_id"],
                                Parameters=DeserializeFromJson<Object[]>((String)dataRow["_description_parameters"]),
                            },
                            Actions=analyzerResultModifyActions.TryGetValue(analyzerResultId,out List<ModifyActionData> modifyActions)?modifyActions.ToArray():[],
                            Hints=analysisObjectAnalyzerResultHints.TryGetValue(analyzerResultId,out List<AnalyzerHintData> analyzerResultHints)?analyzerResultHints.ToArray():[],
                        }
                    );
                }
            }

            // Message rows must be grouped by result id. Both the warning and the error dictionary
            // get an entry for every group, even when one of the lists is empty.
            Int64 identifier=0;
            // Example: rows for result 7 (error e1, warning w1) and then result 9 (warning w2)
            // give errors 7 as [e1] and 9 as [], and warnings 7 as [w1] and 9 as [w2].
            foreach(DataRow dataRow in dataSet.Tables[1].Rows)
            {
                Int64 resultId=(Int64)dataRow["_result_id"];
                if(resultId!=identifier && identifier>0)
                {
                    // The collection expressions copy the buffers before they are cleared. Add
                    // throws ArgumentException if a result id comes back after another id's group.
                    analyzerResultWarningMessages.Add(identifier,[ .. warningLanguageStrings ]);
                    analyzerResultErrorMessages.Add(identifier,[ .. errorLanguageStrings ]);
                    warningLanguageStrings.Clear();
                    errorLanguageStrings.Clear();
                }

                LanguageStringData languageString=new()
                {
                    Id=(Int32)dataRow["_message_id"],
                    Parameters=DeserializeFromJson<Object[]>((String)dataRow["_parameters"]),
                };

                // These values match the severities written by WriteObjectAnalysisResult, so
                // stored messages read back into the matching list.
                const Byte ERROR_RESULT_MESSAGE=0;
                const Byte WARNING_RESULT_MESSAGE=1;

                // Severity 0 is an error and 1 is a warning. Any other severity is dropped.
                switch((Byte)dataRow["_severity"])
                {
                    case ERROR_RESULT_MESSAGE:
                        errorLanguageStrings.Add(languageString);
                        break;
                    case WARNING_RESULT_MESSAGE:
                        warningLanguageStrings.Add(languageString);
                        break;
                    default:
                        break;
                }
                identifier=resultId;
            }
            if(identifier>0)
            {
                analyzerResultWarningMessages.Add(identifier,[ .. warningLanguageStrings ]);
                analyzerResultErrorMessages.Add(identifier,[ .. errorLanguageStrings ]);
                warningLanguageStrings.Clear();
                errorLanguageStrings.Clear();
            }

            // Runs last because it attaches the analyzer results and messages collected above. An
            // object without any of them gets empty collections.
            foreach(DataRow dataRow in dataSet.Tables[0].Rows)
            {
                // This _id is the key that tables 1 and 2 call _result_id, and it is used here to
                // attach messages and analyzer results.
                Int64 analysisObjectResultId=(Int64)dataRow["_id"];
                objectAnalysisResults.Add(new()
                {
                    AnalysisId=(Int32)dataRow["_analysis_id"],
                    ScanId=(Int32)dataRow["_scan_id"],
                    ClaimId=(Int32)dataRow["_claim_id"],
                    TechnologyId=(Int32)dataRow["_technology_id"],
                    SystemEntryPointId=(Int32)dataRow["_system_entry_point_id"],
                    ParentResourceId=(Int32)dataRow["_parent_resource_id"],
                    ResourceId=(Int32)dataRow["_resource_id"],
                    Uri=(String)dataRow["_uri"],
                    AnalyzerResults=analysisObjectAnalyzerResults.TryGetValue(analysisObjectResultId,out Dictionary<String,AnalyzerResultData> analyzerResults)?analyzerResults:[],
                    Warnings=analyzerResultWarningMessages.TryGetValue(analysisObjectResultId,out LanguageStringData[] value1)?value1:[],
                    Errors=analyzerResultErrorMessages.TryGetValue(analysisObjectResultId,out LanguageStringData[] value2)?value2:[],
                });
            }

            return objectAnalysisResults.ToArray();
        }
        #endregion

        #region IAnalysisResultWriteStorage Implementation
        /// <summary>
        /// Returns the new analysis id. Returns -1 unless the procedure yields exactly one table
        /// with one row and one column. Null scans are sent as an empty id list.
        /// </summary>
        public Int32 CreateAnalysis(Int32 userId,Int32 mode,ScanInformationData[] scans)
        {
            // One UTC timestamp is sent as @StartTime. CloseAnalysis later sends @EndTime, and
            // GetAllAvailableAnalyses derives the duration from the two.
            DateTime currentTime=this.currentTime.GetCurrentUtcTime();

            // Scan ids are taken from the given scans in order. For example, two scans with ids 3
            // and 5 send [3, 5].
            using(DataSet analysisData=dataBaseCommandExecution.QueryCommand("technologies.createAnalysis",
                new Dictionary<String,Object>
                {
                    ["@UserId"]=userId,
                    ["@Mode"]=mode,
                    ["@StartTime"]=currentTime,
                    ["@ScanIds"]=scans?.Select(si=>si.ScanId).ToArray()??[],
                }))
            {
                // The single cell is unboxed as Int32, so the procedure must return an int column.
                // Any other shape, such as zero rows or two columns, falls through to -1.
                if(analysisData.Tables.Count==1 && analysisData.Tables[0].Rows.Count==1 && analysisData.Tables[0].Rows[0].ItemArray.Length==1)
                    return (Int32)analysisData.Tables[0].Rows[0][0];
            }

            return -1;
        }

        /// <summary>
        /// Does nothing for a null or empty list.
        /// </summary>
        public void SetAnalysisAnalyzerIds(Int32 analysisId,String[] analyzerIds)
        {
            if(analyzerIds!=null && analyzerIds.Length>0)
            {
                // Analyzer ids are sent here as strings. WriteObjectAnalysisResult maps them to
                // database ids with GetAnalyzerDatabaseId.
                dataBaseCommandExecution.ExecuteCommand("technologies.setAnalysisAnalyzers",
                    new()
                    {
                        ["@AnalysisId"]=analysisId,
                        ["@AnalyzerIds"]=analyzerIds,
                    }
                );
            }
        }

        /// <summary>
        /// Flattens all results into numbered input rows and sends everything in a single procedure
        /// call. The Input* ids exist only to link rows within that call. Null or empty input
        /// writes nothing.
        /// </summary>
        public void WriteObjectAnalysisResult(Int32 analysisId,ResourceAnalysisResultData[] objectAnalysisResults)
        {
            if(objectAnalysisResults==null || objectAnalysisResults.Length==0)
                return;

            // These values must match the severity switch in getObjectAnalysisResults, or messages
            // read back into the wrong list or are dropped.
            const Byte ERROR_RESULT_MESSAGE=0;
            const Byte WARNING_RESULT_MESSAGE=1;

            // Only the first result for a given URI is written. Later duplicates are skipped
            // entirely, including their actions and hints.
            HashSet<String> writtenObjectUris=[];
            // Each list becomes one table parameter of technologies.addAnalysisResults, which is
            // called once after every result has been processed.
            List<InputAnalysisObjectResultData> inputAnalysisObjectResults=[];
            List<InputObjectMessageData> inputAnalysisObjectResultMessages=[];
            List<InputAnalyzerResultData> inputAnalyzerResults=[];
            List<InputAnalyzerResultModifyActionMappingData> inputAnalyzerResultModifyActionMappings=[];
            List<InputModifyActionData> inputModifyActions=[];
            List<InputModifyActionDependencyData> inputModifyActionDependencies=[];
            List<InputModifyActionSourceData> inputModifyActionSources=[];
            List<InputModifyActionRelationData> inputModifyActionRelations=[];
            List<InputModifyActionMessageData> inputModifyActionMessages=[];
            List<InputAnalyzerHintData> inputAnalyzerHints=[];
            List<InputAnalyzerHintRelationData> inputAnalyzerHintRelations=[];
            List<InputAnalyzerHintMessageData> inputAnalyzerHintMessages=[];
            // Account references for hint relations are keyed by value through
            // accountReferenceEqualityComparer. The dictionary is passed by ref to
            // PrepareModifyActionData, so action relations and hint relations draw from the same
            // id sequence.
            Dictionary<AccountReferenceData,InputIdAccountReferenceData> relationAccountReferences=new(accountReferenceEqualityComparer);
            // Resource references are shared by object results and hints and deduplicated by URI.
            // Their InputIds are 1-based in insertion order, for example 1, 2, 3.
            Dictionary<String,InputResourceReferenceData> resourceReferences=[];

            foreach(ResourceAnalysisResultData objectAnalysisResult in objectAnalysisResults)
            {
                if(!writtenObjectUris.Add(objectAnalysisResult.Uri))
                    continue;

                // Looked up once per written result and used only to get the account references of
                // its hints.
                ITechnologyConnector technologyConnector=technologyConnectorRegistry.GetTechnologyConnector(objectAnalysisResult.TechnologyId);
                // This 1-based id ties messages, analyzer results, mappings and hints to this
                // result row.
                Int32 inputResultId=inputAnalysisObjectResults.Count+1;
                // Errors and warnings share one order counter, so errors come first. For example,
                // 2 errors and 1 warning get orders 0, 1 and 2.
                Int32 resultMessageItemOrder=0;
                // The result's own URI is registered here. Hints, and possibly
                // PrepareModifyActionData, which receives the dictionary by ref, can reuse the
                // reference or add more.
                if(!resourceReferences.TryGetValue(objectAnalysisResult.Uri,out InputResourceReferenceData resourceReference))
                {
                    // UriHash comes from hashing.GenerateHash over the URI string. The claim is
                    // taken from whichever result or hint registered the URI first.
                    resourceReference=new InputResourceReferenceData
                    {
                        InputId=resourceReferences.Count+1,
                        ClaimId=objectAnalysisResult.ClaimId,
                        UriHash=hashing.GenerateHash(objectAnalysisResult.Uri),
                        Uri=objectAnalysisResult.Uri,
                    };
                    resourceReferences.Add(objectAnalysisResult.Uri,resourceReference);
                }

                // InputResourceReferenceId links this row to its deduplicated reference by its id
                // within the batch.
                inputAnalysisObjectResults.Add
                (
                    new()
                    {
                        InputResultId=inputResultId,
                        ScanId=objectAnalysisResult.ScanId,
                        ClaimId=objectAnalysisResult.ClaimId,
                        TechnologyId=objectAnalysisResult.TechnologyId,
                        SystemEntryPointId=objectAnalysisResult.SystemEntryPointId,
                        ParentResourceId=objectAnalysisResult.ParentResourceId,
                        ResourceId=objectAnalysisResult.ResourceId,
                        InputResourceReferenceId=resourceReference.InputId,
                        Uri=objectAnalysisResult.Uri,
                    }
                );
                // Add scan-message
                foreach(LanguageStringData errorLanguageString in objectAnalysisResult.Errors??[])
                {
                    // The serialized parameters feed the message hash and, after
                    // ReplaceSerializedTypeNamesWithIds, the stored Parameters value. The hash is
                    // computed from the text before that replacement.
                    String replacedParameters=objectSerializer.Serialize(errorLanguageString.Parameters);
                    inputAnalysisObjectResultMessages.Add
                    (
                        new()
                        {
                            ObjectId=inputResultId,
                            Hash=hashing.GenerateHash($"1/{errorLanguageString.Id}/{replacedParameters}"),
                            Severity=ERROR_RESULT_MESSAGE,
                            ItemOrder=resultMessageItemOrder++,
                            MessageId=errorLanguageString.Id,
                            Parameters=ReplaceSerializedTypeNamesWithIds(replacedParameters),
                        }
                    );
                }
                // A null Warnings or Errors collection counts as empty, so the result is written
                // without messages.
                foreach(LanguageStringData warningLanguageString in objectAnalysisResult.Warnings??[])
                {
                    String replacedParameters=objectSerializer.Serialize(warningLanguageString.Parameters);
                    inputAnalysisObjectResultMessages.Add
                    (
                        new()
                        {
                            ObjectId=inputResultId,
                            Hash=hashing.GenerateHash($"{WARNING_RESULT_MESSAGE}/{warningLanguageString.Id}/{replacedParameters}"),
                            Severity=WARNING_RESULT_MESSAGE,
                            ItemOrder=resultMessageItemOrder++,
                            MessageId=warningLanguageString.Id,
                            Parameters=ReplaceSerializedTypeNamesWithIds(replacedParameters),
                        }
                    );
                }

                // AnalyzerResults must not be null. Each key is an analyzer id string and is
                // stored as its database id.
                foreach(KeyValuePair<String,AnalyzerResultData> analyzerResultEntry in objectAnalysisResult.AnalyzerResults)
                {
                    String analyzerId=analyzerResultEntry.Key;
                    AnalyzerResultData analyzerResult=analyzerResultEntry.Value;
                    // Mappings and hints below refer back to this row through the pair of
                    // InputResultId and the analyzer result's own Id.
                    inputAnalyzerResults.Add
                    (
                        new()
                        {
                            InputAnalyzerResultId=analyzerResult.Id,
                            InputResultId=inputResultId,
                            ChildrenResultCount=analyzerResult.ChildrenResultCount,
                            AnalyzerId=GetAnalyzerDatabaseId(analyzerId),
                            ClaimId=objectAnalysisResult.ClaimId,
                            TechnologyId=objectAnalysisResult.TechnologyId,
                            DescriptionId=analyzerResult.Description.Id,
                            DescriptionParameters=SerializeToJson(analyzerResult.Description.Parameters,true),
                        }
                    );

                    // All actions of this analyzer result go to PrepareModifyActionData at once,
                    // along with two selectors. The second selector returns 0 for every action.
                    ModifyActionData[] modifyActions=analyzerResult.Actions??[];
                    // Actions are attributed to the analysis being written. The remaining rows are
                    // appended to the shared lists passed by ref.
                    PrepareModifyActionData(modifyActions,modifyAction=>analysisId,
                                            modifyAction=>0,ref inputModifyActions,ref inputModifyActionDependencies,ref inputModifyActionSources,ref inputModifyActionRelations,ref inputModifyActionMessages,
                                            ref relationAccountReferences,ref resourceReferences
                    );
                    // Order is kept per analyzer result, so actions read back in their original
                    // sequence.
                    Int32 inputAnalyzerResultModifyActionItemOrder=0;
                    // Each action gets one mapping row, linked by ModifyActionId to this analyzer
                    // result. The same action id under two analyzer results therefore gets two
                    // mappings.
                    foreach(ModifyActionData modifyActionData in modifyActions)
                    {
                        inputAnalyzerResultModifyActionMappings.Add
                        (
                            new()
                            {
                                InputResultId=inputResultId,
                                InputAnalyzerResultId=analyzerResult.Id,
                                ModifyActionId=modifyActionData.ModifyActionId,
                                ItemOrder=inputAnalyzerResultModifyActionItemOrder++,
                            }
                        );
                    }
                    // This order restarts for each analyzer result, while inputHintId keeps
                    // counting across the whole batch.
                    Int32 analyzerResultAnalyzerHintItemOrder=0;
                    foreach(AnalyzerHintData analyzerResultHint in analyzerResult.Hints??[])
                    {
                        // Hint ids are 1-based and unique across the whole batch, not per result.
                        Int32 inputHintId=inputAnalyzerHints.Count+1;
                        // A hint's ObjectUri may differ from the result's URI. It reuses an
                        // existing resource reference or adds one under the owning result's claim.
                        if(!resourceReferences.TryGetValue(analyzerResultHint.ObjectUri,out resourceReference))
                        {
                            resourceReference=new InputResourceReferenceData
                            {
                                InputId=resourceReferences.Count+1,
                                ClaimId=objectAnalysisResult.ClaimId,
                                UriHash=hashing.GenerateHash(analyzerResultHint.ObjectUri),
                                Uri=analyzerResultHint.ObjectUri,
                            };
                            resourceReferences.Add(analyzerResultHint.ObjectUri,resourceReference);
                        }
                        // Example: two analyzer results with 2 hints and 1 hint get InputHintIds
                        // 1, 2 and 3 and ItemOrders 0, 1 and 0.
                        inputAnalyzerHints.Add
                        (
                            new()
                            {
                                InputResultId=inputResultId,
                                InputAnalyzerResultId=analyzerResult.Id,
                                InputHintId=inputHintId,
                                ItemOrder=analyzerResultAnalyzerHintItemOrder++,
                                ClaimId=objectAnalysisResult.ClaimId,
                                TechnologyId=analyzerResultHint.TechnologyId,
                                HintId=analyzerResultHint.HintId,
                                SystemEntryPointId=analyzerResultHint.SystemEntryPointId,
                                AnalyzerId=GetAnalyzerDatabaseId(analyzerResultHint.SourceAnalyzer),
                                InputResourceReferenceId=resourceReference.InputId,
                                HintParameters=objectSerializer.Serialize(analyzerResultHint.HintParameters),
                            }
                        );

                        // The connector chosen by the object result's technology supplies the
                        // hint's account references, even when the hint carries a different
                        // TechnologyId.
                        IEnumerable<AccountReferenceData> accountReferences=technologyConnector.AnalysisConnector.GetAnalyzerHintRelationAccountReferences(analyzerResultHint);
                        foreach(AccountReferenceData relationAccountReference in accountReferences)
                        {
                            if(!relationAccountReferences.TryGetValue(relationAccountReference,out InputIdAccountReferenceData inputRelationAccountReference))
                            {
                                // Account reference ids are 0-based (the count before Add), unlike
                                // the 1-based resource reference ids. References are deduplicated
                                // through accountReferenceEqualityComparer.
                                inputRelationAccountReference=new()
                                {
                                    Id=relationAccountReferences.Count,
                                    Hash=GetAccountReferenceHash(relationAccountReference),
                                    Reference=relationAccountReference.Id,
                                    Type=relationAccountReference.Type,
                                    ClaimId=relationAccountReference.ClaimId,
                                };
                                relationAccountReferences.Add(relationAccountReference,inputRelationAccountReference);
                            }

                            // Each reference adds one relation row with RelationKind 1, even when
                            // another hint has already registered the same reference.
                            inputAnalyzerHintRelations.Add
                            (
                                new()
                                {
                                    InputHintId=inputHintId,
                                    InputRelationId=inputRelationAccountReference.Id,
                                    RelationKind=1,
                                }
                            );
                        }

                        Int32 currentAnalyzerHintMessageSubitemOrder=0;
                        foreach(LanguageStringData language in analyzerResultHint.Explanations??[])
                        {
                            // A positive message id stores its Parameters and any other id stores
                            // its literal Strings. getObjectAnalysisResults uses the same split
                            // when it reads tables 6 and 8.
                            inputAnalyzerHintMessages.Add
                            (
                                new()
                                {
                                    InputHintId=(Int32)inputHintId,
                                    ItemOrder=currentAnalyzerHintMessageSubitemOrder++,
                                    MessageId=language.Id,
                                    MessageParameters=SerializeToJson((language.Id>0)?(Object)language.Parameters:language.Strings),
                                }
                            );
                        }
                    }
                }
            }

            // Every batch table goes out in one procedure call. Resource and account references
            // are sent from the dictionary values, with the ids assigned as they were added.
            dataBaseCommandExecution.ExecuteCommand("technologies.addAnalysisResults",
                                                     new()
                                                     {
                                                         ["@AnalysisId"]=analysisId,
                                                         ["@ResourceReferences"]=resourceReferences.Values.ToArray(),
                                                         ["@Results"]=inputAnalysisObjectResults.ToArray(),
                                                         ["@ResultMessages"]=inputAnalysisObjectResultMessages.ToArray(),
                                                         ["@AnalyzerResults"]=inputAnalyzerResults.ToArray(),
                                                         ["@AnalyzerResultModifyActionMappings"]=inputAnalyzerResultModifyActionMappings.ToArray(),
                                                         ["@ModifyActions"]=inputModifyActions.ToArray(),
                                                         ["@ModifyActionDependencies"]=inputModifyActionDependencies.ToArray(),
                                                         ["@ModifyActionSources"]=inputModifyActionSources.ToArray(),
                                                         ["@ModifyActionRelations"]=inputModifyActionRelations.ToArray(),
                                                         ["@ModifyActionExplanations"]=inputModifyActionMessages.ToArray(),
                                                         ["@Hints"]=inputAnalyzerHints.ToArray(),
                                                         ["@HintRelations"]=inputAnalyzerHintRelations.ToArray(),
                                                         ["@HintExplanations"]=inputAnalyzerHintMessages.ToArray(),
                                                         ["@RelationAccountReferences"]=relationAccountReferences.Values.ToArray(),
                                                     }
                                                     );
        }

        public void RemoveFinishedModifyActions(Int32 analysisId,Boolean saveModificationDetails=true)
        {
            // Analysis ids below 1 are ignored.
            if(analysisId>=1)
            {
                LogInfo($"Removing finished modify actions from analysis {analysisId}");
                // The fatal and non-fatal error code sets are joined with Union, which drops
                // duplicates, and sent as one array. saveModificationDetails is passed through
                // unchanged.
                dataBaseCommandExecution.ExecuteCommand("technologies.removeFinishedAnalysisModifyActions",
                                                         new()
                                                         {
                                                             ["@AnalysisId"]=analysisId,
                                                             ["@ErrorResultCodes"]=ModifyResultCodes.FatalErrorCodes.Union(ModifyResultCodes.ErrorCodes).ToArray(),
                                                             ["@SaveModificationDetails"]=saveModificationDetails,
                                                         }
                                                    );
            }
        }

        /// <summary>
        /// Order matters. Uri orders must exist before QueryAnalysisResults can sort on _uri_order,
        /// and the analysis is marked closed last. The unique-id context named after the analysis
        /// is released first.
        /// </summary>
        public void CloseAnalysis(Int32 analysisId,Int32 result)
        {
            // The context name is the prefix followed by the id. For example, analysis 42 uses
            // welvanix.analysis.42.
            const String QUEUE_NAME="welvanix.analysis";
            _uniqueIdProvider.DeleteContext($"{QUEUE_NAME}.{analysisId}");

            // On by default. When disabled, GetQueryCounters may compute the statistics later on
            // demand.
            if(_applicationConfiguration.GetValue("storages.analysis.calculateAnalysisStatistics",true))
            {
                LogDebug("running calculateAnalysisStatistics");
                calculateAnalysisStatistics(analysisId);
            }
            else
            {
                LogDebug("calculateAnalysisStatistics is disabled");
            }

            dataBaseCommandExecution.ExecuteCommand("technologies.calculateAnalysisUriOrders",
                                                     new()
                                                     {
                                                         ["@AnalysisId"]=analysisId,
                                                     });

            // @EndTime is read at this point, so the duration reported by GetAllAvailableAnalyses
            // includes the statistics and URI order calculations above.
            dataBaseCommandExecution.ExecuteCommand
            (
                "technologies.closeAnalysis",
                new()
                {
                    ["@AnalysisId"]=analysisId,
                    ["@EndTime"]=currentTime.GetCurrentUtcTime(),
                    ["@Result"]=result,
                }
            );
        }

        /// <summary>
        /// Runs the statistics procedure whatever the configuration switch says. CloseAnalysis and
        /// GetQueryCounters both check that switch first.
        /// </summary>
        public void CalculateAnalysisStatistics(Int32 analysisId)
        {
            LogDebug("running calculateAnalysisStatistics");
            calculateAnalysisStatistics(analysisId);
        }

        /// <summary>
        /// Only the id is sent. The procedure decides what is removed.
        /// </summary>
        public void DeleteAnalysis(Int32 analysisId)
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteAnalysis",new()
            {
                ["@AnalysisId"]=analysisId,
            });
        }
        #endregion

        #region IAnalysisReadStorage Implementation
        /// <summary>
        /// Table 0 holds the analyses, table 1 the scan ids and table 2 the analyzer ids. Analyses
        /// without scans or analyzers get empty arrays.
        /// </summary>
        public AnalysisInformationData[] GetAllAvailableAnalyses()
        {
            using(DataSet dataSet=dataBaseCommandExecution.QueryCommand("technologies.getAllAvailableAnalyses",new()))
            {
                // Scan ids collect per analysis in row order. The rows need not be grouped,
                // because every lookup goes through the dictionary.
                Dictionary<Int32,List<Int32>> analysisScanIds=new();
                foreach(DataRow dataRow in dataSet.Tables[1].Rows)
                {
                    Int32 analysisId=(Int32)dataRow["_analysis_id"];
                    if(!analysisScanIds.TryGetValue(analysisId,out List<Int32> scanIds))
                    {
                        scanIds=[];
                        analysisScanIds.Add(analysisId,scanIds);
                    }
                    scanIds.Add((Int32)dataRow["_scan_id"]);
                }

                // Analyzer ids come back as strings here, unlike the int _analyzer_id columns read
                // elsewhere, so GetAnalyzerId is not applied.
                Dictionary<Int32,List<String>> analysisAnalyzerIds=new();
                foreach(DataRow dataRow in dataSet.Tables[2].Rows)
                {
                    Int32 analysisId=(Int32)dataRow["_analysis_id"];
                    if(!analysisAnalyzerIds.TryGetValue(analysisId,out List<String> analyzerIds))
                    {
                        analyzerIds=new();
                        analysisAnalyzerIds.Add(analysisId,analyzerIds);
                    }
                    analyzerIds.Add((String)dataRow["_analyzer_id"]);
                }

                // Each row of table 0 becomes one AnalysisInformationData, in table order.
                return dataSet.Tables[0].Rows.OfType<DataRow>().Select(dataRow=>
                {
                    Int32 result=(Int32)dataRow["_result"];
                    DateTime startTime=GetUtcTime(dataRow["_start_time"]);
                    // Duration is the end time minus the start time. For example, a start of 10:00
                    // and an end of 10:05 give five minutes.
                    DateTime endTime=GetUtcTime(dataRow["_end_time"]);
                    // Analyses started in 2024 or earlier that have ended but still report Unknown
                    // are shown as Success.
                    if(startTime.Year<=2024 && endTime>=startTime && result==0)
                        result=1;
                    return new AnalysisInformationData
                    {
                        AnalysisId=(Int32)dataRow["_id"],
                        Result=result,
                        UserId=(Int32)dataRow["_user_id"],
                        Mode=(Int32)dataRow["_mode"],
                        StartTime=startTime,
                        Duration=endTime.Subtract(startTime),
                        ScanIds=analysisScanIds.TryGetValue((Int32)dataRow["_id"],out List<Int32> scanIds)?scanIds.ToArray():[],
                        AnalyzerIds=analysisAnalyzerIds.TryGetValue((Int32)dataRow["_id"],out List<String> analyzerIds)?analyzerIds.ToArray():[],
                    };
                })
                    .ToArray();
            }
        }

        /// <summary>
        /// Passes the three ids to the children procedure and rebuilds the rows with
        /// getObjectAnalysisResults, so that procedure must return the nine-table layout.
        /// </summary>
        public ResourceAnalysisResultData[] ReadChildrenObjectAnalysisResults(Int32 analysisId,Int32 scanId,Int32 parentObjectId)
        {
            using(DataSet rawObjectAnalysisResults=dataBaseCommandExecution.QueryCommand(
                "technologies.getChildrenObjectAnalysisResults",
                new()
                {
                    ["@AnalysisId"]=analysisId,
                    ["@ScanId"]=scanId,
                    ["@ParentResourceId"]=parentObjectId,
                }
            ))
                return getObjectAnalysisResults(rawObjectAnalysisResults);
        }

        /// <summary>
        /// Runs the query synchronously, then streams the results to the queue named by queryId.
        /// Returns true only when at least one result was found. Errors are logged and reported as
        /// false.
        /// </summary>
        public Boolean QueryAnalysisResults(Int32[] analysisIds,StorageQueryData queryData,Guid queryId)
        {
            {
                try
                {
                    // Both branches add _uri_order to the select list. Without sorting data the
                    // direction is ascending.
                    String orderByColumns="";
                    String orderBy;
                    if(queryData.Sorting!=null)
                    {
                        // Only the URI columns are sortable. Any other name throws, and that
                        // exception ends up as a false return.
                        switch(queryData.Sorting.Name)
                        {
                            case "ObjectUri":
                            case "ResourceUri":
                                orderByColumns=$", AR.[_uri_order] AS [_uri_order]";
                                orderBy="ORDER BY [_uri_order]";
                                break;

                            default:
                                throw new NotSupportedException($"The value name '{queryData.Sorting.Name}' is not supported for sorting!");
                        }
                        // Direction 1 means descending. Any other value means ascending.
                        orderBy+=(queryData.Sorting.Direction==1)?" DESC":" ASC";
                    }
                    else
                    {
                        orderByColumns=$", AR.[_uri_order] AS [_uri_order]";
                        orderBy="ORDER BY [_uri_order] ASC";
                    }

                    // The processor maps analyzer ids to database ids through
                    // GetAnalyzerDatabaseId.
                    MsSqlAnalysisQueryResult result=(MsSqlAnalysisQueryResult)new MsSqlAnalysisQueryProcessor(MsSqlAnalysisQueryProcessor.UsageScope.AnalysisStorage,GetAnalyzerDatabaseId).ProcessQuery(queryData.Query);

                    // Results of all analyses are joined in the order of analysisIds, with each
                    // block in the order getObjectAnalysisResults returns it.
                    List<ResourceAnalysisResultData> currentobjectAnalysisResults=new();
                    // Paging is applied per analysis with the same start and count. With several
                    // analyses, the combined list can hold up to Count results from each one.
                    foreach(Int32 analysisId in analysisIds)
                    {
                        // Where clauses are routed by InputTables. A value of 0 or 1 fills the _1
                        // slots, 2 and 3 fill their own slots, and unused slots get 1 = 0, which
                        // never matches. The _ELSE slots always get the clause, so InputTables 2
                        // sets WHERE_RESULTS_2 and WHERE_RESULTS_ELSE. Count is at least 1: null
                        // Paging sends Int32.MaxValue, and a count of 0 becomes 1.
                        using(DataSet rawObjectAnalysisResults=dataBaseCommandExecution.QueryCommand(
                            "technologies.getAnalysisObjectResults",
                            new()
                            {
                                ["$$ResultType$$"]=1,
                                ["$$InputTables$$"]=result.InputTables,
                                ["$$AnalysisId$$"]=analysisId,
                                ["$$FirstIndex$$"]=queryData.Paging?.StartIndex??0,
                                ["$$Count$$"]=Math.Max(queryData.Paging?.Count??Int32.MaxValue,1),
                                ["$$WHERE_RESULTS_1$$"]=(result.InputTables<=1)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_2$$"]=(result.InputTables==2)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_3$$"]=(result.InputTables==3)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_ELSE$$"]=result.WhereResults,
                                ["$$WHERE_ACTIONS_1$$"]=(result.InputTables<=1)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_2$$"]=(result.InputTables==2)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_3$$"]=(result.InputTables==3)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_ELSE$$"]=result.WhereActions,
                                ["$$WHERE_HINTS_1$$"]=(result.InputTables<=1)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_2$$"]=(result.InputTables==2)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_3$$"]=(result.InputTables==3)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_ELSE$$"]=result.WhereHints,
                                ["$$ORDER_BY_COLUMNS$$"]=orderByColumns,
                                ["$$ORDER_BY$$"]=orderBy,
                            }))
                            currentobjectAnalysisResults.AddRange(getObjectAnalysisResults(rawObjectAnalysisResults));
                    }

                    // With no results, no work is queued, no stream is opened for queryId, and
                    // false is returned.
                    if(currentobjectAnalysisResults.Count>0)
                    {
                        // Process in a thread pool thread to avoid blocking the caller.
                        threadPool.QueueUserWorkItem
                        (
                            new Action<Object>(parameter =>
                            {
                                // The work item gets its own array, made by ToArray when it was
                                // queued.
                                ResourceAnalysisResultData[] objectAnalysisResultData=(ResourceAnalysisResultData[])parameter;
                                // Results are written in chunks of 100. For example, 250 results
                                // go out as 100, 100 and 50.
                                using(QueueSenderStream<ResourceAnalysisResultData> queueSenderStream=new(ServiceManager,queryId.ToString(),5))
                                {
                                    // The chunk size is the buffer length, 100. Full chunks are
                                    // copied into this buffer before each Write.
                                    ResourceAnalysisResultData[] chunkOfObjectAnalysisResultData=new ResourceAnalysisResultData[100];
                                    // The step equals the current buffer length. After the shorter
                                    // last chunk is sent, i passes the input length and the loop
                                    // ends.
                                    for(Int32 i=0;i<objectAnalysisResultData.Length;i+=chunkOfObjectAnalysisResultData.Length)
                                    {
                                        // The last partial chunk gets its own array of the
                                        // remaining size, so no entries from the previous chunk
                                        // are sent with it.
                                        if((i+chunkOfObjectAnalysisResultData.Length)>objectAnalysisResultData.Length)
                                            chunkOfObjectAnalysisResultData=new ResourceAnalysisResultData[objectAnalysisResultData.Length-i];

                                        Array.Copy(objectAnalysisResultData,i,chunkOfObjectAnalysisResultData,0,chunkOfObjectAnalysisResultData.Length);
                                        queueSenderStream.Write(chunkOfObjectAnalysisResultData);
                                    }
                                }
                            }),currentobjectAnalysisResults.ToArray()
                        );
                        // Returns true as soon as the work is queued, before any chunk is sent.
                        // Exceptions inside the work item never reach this catch.
                        return true;
                    }
                }
                catch(Exception e)
                {
                    LogError(e.ToString());
                }

                return false;
            }
        }

        /// <summary>
        /// Sums counters over all given analyses. An always-true query uses the stored per-analysis
        /// statistics, and any other query counts filtered rows through the results procedure.
        /// </summary>
        public AnalysisQueryCountersData GetQueryCounters(Int32[] analysisIds,StorageQueryData queryData)
        {
            // Counters accumulate across analyses through += in the two local functions, so totals
            // and per-analyzer counts are sums over all ids.
            AnalysisQueryCountersData analysisQueryCounters=new();
            try
            {
                // Precondition: a constant query carries a Boolean ConstantValue.
                if(queryData.Query.Operation==QueryData.ConstantOperation && (Boolean)queryData.Query.ConstantValue)
                {
                    foreach(Int32 analysisId in analysisIds)
                    {
                        using(DataSet dataSet=dataBaseCommandExecution.QueryCommand("technologies.getAnalysisStatistics",
                                  new()
                                  {
                                      ["@AnalysisId"]=analysisId,
                                  }))
                        {
                            // Missing statistics are calculated when enabled and then read again.
                            if(dataSet.Tables[0].Rows.Count>0)
                                AddAnalysisStatistics(dataSet,analysisQueryCounters);
                            else
                            {
                                // This fallback runs only when the first read found no statistics
                                // row. If the second read also finds none, the analysis adds
                                // nothing to the counters.
                                if(_applicationConfiguration.GetValue("storages.analysis.calculateAnalysisStatistics",true))
                                {
                                    LogDebug("running calculateAnalysisStatistics");
                                    calculateAnalysisStatistics(analysisId);
                                }
                                else
                                {
                                    LogDebug("calculateAnalysisStatistics is disabled");
                                }
                                using(DataSet statisticData=dataBaseCommandExecution.QueryCommand("technologies.getAnalysisStatistics",
                                          new()
                                          {
                                              ["@AnalysisId"]=analysisId,
                                          }))
                                {
                                    if(statisticData.Tables[0].Rows.Count>0)
                                        AddAnalysisStatistics(statisticData,analysisQueryCounters);
                                }
                            }
                        }
                    }
                    // Without a filter, the filtered counts equal the totals.
                    analysisQueryCounters.FilteredObjectCount=analysisQueryCounters.TotalObjectCount;
                    analysisQueryCounters.FilteredActionCount=analysisQueryCounters.TotalActionCount;
                    analysisQueryCounters.FilteredHintCount=analysisQueryCounters.TotalHintCount;

                    return analysisQueryCounters;
                }
                else
                {
                    // Filtered counts use result type 2 and a fixed ORDER BY on _result_id with no
                    // extra order columns. Where clauses are routed the same way as in
                    // QueryAnalysisResults.
                    MsSqlAnalysisQueryResult result=(MsSqlAnalysisQueryResult)new MsSqlAnalysisQueryProcessor(MsSqlAnalysisQueryProcessor.UsageScope.AnalysisStorage,GetAnalyzerDatabaseId).ProcessQuery(queryData.Query);
                    foreach(Int32 analysisId in analysisIds)
                    {
                        using(DataSet filteredCounterData=dataBaseCommandExecution.QueryCommand(
                            "technologies.getAnalysisObjectResults",
                            new()
                            {
                                ["$$ResultType$$"]=2,
                                ["$$InputTables$$"]=result.InputTables,
                                ["$$AnalysisId$$"]=analysisId,
                                ["$$FirstIndex$$"]=0,
                                ["$$Count$$"]=queryData.Paging?.Count??0,
                                ["$$WHERE_RESULTS_1$$"]=(result.InputTables<=1)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_2$$"]=(result.InputTables==2)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_3$$"]=(result.InputTables==3)?result.WhereResults:"1 = 0",
                                ["$$WHERE_RESULTS_ELSE$$"]=result.WhereResults,
                                ["$$WHERE_ACTIONS_1$$"]=(result.InputTables<=1)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_2$$"]=(result.InputTables==2)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_3$$"]=(result.InputTables==3)?result.WhereActions:"1 = 0",
                                ["$$WHERE_ACTIONS_ELSE$$"]=result.WhereActions,
                                ["$$WHERE_HINTS_1$$"]=(result.InputTables<=1)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_2$$"]=(result.InputTables==2)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_3$$"]=(result.InputTables==3)?result.WhereHints:"1 = 0",
                                ["$$WHERE_HINTS_ELSE$$"]=result.WhereHints,
                                ["$$ORDER_BY_COLUMNS$$"]=String.Empty,
                                ["$$ORDER_BY$$"]="ORDER BY [_result_id] ASC",
                            }))
                            AddFilteredAnalysisStatistics(filteredCounterData,analysisQueryCounters);
                    }

                    return analysisQueryCounters;
                }
            }
            catch(Exception e)
            {
                LogError(e.ToString());
                // Only the message is rethrown. The full exception is logged just above.
                throw new Exception(e.Message);
            }

            // Table 0 holds the totals and table 1 the per-analyzer counts. Analyzers with
            // all-zero counts get no entry.
            void AddAnalysisStatistics(DataSet dataSet,AnalysisQueryCountersData analysisQueryCounters)
            {
                // The constant is 0 and selects the totals table.
                const Int32 ANALYZER_COUNTER_SCAN_ID=0;

                // Assumes at least one row. Both callers check Rows.Count before calling.
                DataRow row=dataSet.Tables[ANALYZER_COUNTER_SCAN_ID].Rows[0];

                // Totals go only into the Total fields. The constant-query branch then copies them
                // into the Filtered fields.
                analysisQueryCounters.TotalObjectCount+=CastValue<Int32>(row["_object_count"]);
                analysisQueryCounters.TotalActionCount+=CastValue<Int32>(row["_action_count"]);
                analysisQueryCounters.TotalHintCount+=CastValue<Int32>(row["_hint_count"]);
                // Per-analyzer counts go into FilteredAnalyzerCounters even here, so both query
                // kinds fill the same map.
                foreach(DataRow dataRow in dataSet.Tables[1].Rows)
                {
                    String analyzerId=GetAnalyzerId((Int32)dataRow["_analyzer_id"]);
                    Int32 objectCount=CastValue<Int32>(dataRow["_object_count"]);
                    Int32 actionCount=CastValue<Int32>(dataRow["_action_count"]);
                    Int32 hintCount=CastValue<Int32>(dataRow["_hint_count"]);

                    if(objectCount==0 && actionCount==0 && hintCount==0)
                        continue;

                    // An analyzer found in several analyses gets one entry with summed counts. For
                    // example, 3 objects and 4 objects give 7.
                    if(!analysisQueryCounters.FilteredAnalyzerCounters.TryGetValue(analyzerId,out AnalyzerCounterData analyzerCounter))
                    {
                        analyzerCounter=new();
                        analysisQueryCounters.FilteredAnalyzerCounters.Add
                        (
                            analyzerId,
                            analyzerCounter
                        );
                    }

                    analyzerCounter.ObjectCount+=objectCount;
                    analyzerCounter.ActionCount+=actionCount;
                    analyzerCounter.HintCount+=hintCount;
                }
            }

            // Same layout as AddAnalysisStatistics, but with separate total and filtered columns.
            void AddFilteredAnalysisStatistics(DataSet dataSet,AnalysisQueryCountersData analysisQueryCounters)
            {
                // No row count is checked before this read, so the procedure must return a totals
                // row for each analysis. Otherwise Rows[0] throws.
                DataRow row=dataSet.Tables[0].Rows[0];

                analysisQueryCounters.TotalObjectCount+=CastValue<Int32>(row["_total_object_count"]);
                analysisQueryCounters.FilteredObjectCount+=CastValue<Int32>(row["_filtered_object_count"]);
                analysisQueryCounters.TotalActionCount+=CastValue<Int32>(row["_total_action_count"]);
                analysisQueryCounters.FilteredActionCount+=CastValue<Int32>(row["_filtered_action_count"]);
                analysisQueryCounters.TotalHintCount+=CastValue<Int32>(row["_total_hint_count"]);
                analysisQueryCounters.FilteredHintCount+=CastValue<Int32>(row["_filtered_hint_count"]);
                foreach(DataRow dataRow in dataSet.Tables[1].Rows)
                {
                    String analyzerId=GetAnalyzerId((Int32)dataRow["_analyzer_id"]);
                    Int32 objectCount=CastValue<Int32>(dataRow["_object_count"]);
                    Int32 actionCount=CastValue<Int32>(dataRow["_action_count"]);
                    Int32 hintCount=CastValue<Int32>(dataRow["_hint_count"]);

                    if(objectCount==0 && actionCount==0 && hintCount==0)
                        continue;

                    if(!analysisQueryCounters.FilteredAnalyzerCounters.TryGetValue(analyzerId,out AnalyzerCounterData analyzerCounter))
                    {
                        analyzerCounter=new();
                        analysisQueryCounters.FilteredAnalyzerCounters.Add
                        (
                            analyzerId,
                            analyzerCounter
                        );
                    }

                    analyzerCounter.ObjectCount+=objectCount;
                    analyzerCounter.ActionCount+=actionCount;
                    analyzerCounter.HintCount+=hintCount;
                }
            }
        }

        /// <summary>
        /// Returns the first cell of the first table as Int32. The analyzer id is sent as its
        /// string, and an empty result throws on Rows[0].
        /// </summary>
        public Int32 GetAnalyzerObjectCount(Int32 analysisId,String analyzerId)
        {
            using(DataSet dataResult=dataBaseCommandExecution.QueryCommand(
                "technologies.getAnalyzerObjectCount",
                new()
                {
                    ["@AnalysisId"]=analysisId,
                    ["@AnalyzerId"]=analyzerId,
                }
            )) return (Int32)dataResult.Tables[0].Rows[0][0];
        }

        /// <summary>
        /// DataSource is offset by 200 to give the counter id, for example 203 becomes 3.
        /// </summary>
        public StatisticsData GetStatistics(QueryStatisticsData queryStatistics)
        {
            // A null ClaimIds, TechnologyIds or AnalyzerIds sets the matching All flag and sends
            // an empty list. IntervalDays is capped at 182500, so 200000 becomes 182500. Sorting
            // by ModifyResultClaimName sends 0, and any other sorting or none sends 1. The
            // direction defaults to 1.
            using(DataSet dataResult=dataBaseCommandExecution.QueryCommand("technologies.queryAnalysesStatistics",
                new()
                {
                    ["@CounterId"]=queryStatistics.DataSource-200,
                    ["@EndDateTime"]=queryStatistics.EndUtcDate.ToSqlDateTime(),
                    ["@IntervalCount"]=queryStatistics.IntervalCount,
                    ["@IntervalDays"]=Math.Min(182500,queryStatistics.IntervalDays),
                    ["@AllClaimIds"]=(queryStatistics.ClaimIds==null),
                    ["@ClaimIds"]=queryStatistics.ClaimIds??[],
                    ["@ClaimFilter"]=queryStatistics.ClaimFilter??String.Empty,
                    ["@FirstClaimIndex"]=queryStatistics.ClaimPaging?.StartIndex??0,
                    ["@ClaimCount"]=queryStatistics.ClaimPaging?.Count??Int32.MaxValue,
                    ["@SortBy"]=(queryStatistics.ClaimSorting?.Name=="ModifyResultClaimName")?0:1,
                    ["@OrderDirection"]=queryStatistics.ClaimSorting?.Direction??1,
                    ["@AllTechnologyIds"]=(queryStatistics.TechnologyIds==null),
                    ["@TechnologyIds"]=queryStatistics.TechnologyIds??[],
                    ["@AllAnalyzerIds"]=(queryStatistics.AnalyzerIds==null),
                    ["@AnalyzerIds"]=_analyzerStorage.GetAnalyzerIds(queryStatistics.AnalyzerIds??[]).Values.ToArray(),
                    ["@IncludeEmptyIntervals"]=queryStatistics.IncludeEmptyIntervals,
                }))
            {
                const Int32 ANALYZE_STATISTICS_TOTAL_COUNT_INDEX=0;

                // Reverses the map so database ids resolve back to analyzer id strings.
                Dictionary<Int32,String> analyzerIds=_analyzerStorage.GetAnalyzerIds().ToDictionary(kvp=>kvp.Value,kvp=>kvp.Key);
                // Only AnalysisResultCode.Success counts as a success.
                Object analyzerResultStatistics=_statisticsCalculator.StartStatisticsCalculation(queryStatistics,StatisticCalculationModes.Newest,false,resultCode=>resultCode==0);
                // Each interval row is resolved to its analyzer string id. The dictionary indexer
                // throws KeyNotFoundException for a database id that is missing from the storage's
                // map.
                foreach(DataRow analyzerCounter in dataResult.Tables[1].Rows)
                {
                    String analyzerId=analyzerIds[CastValue<Int32>(analyzerCounter["_analyzer_id"])];

                    // The sixth argument is always 0. The risk category falls back to 0 when the
                    // registry has no information for the analyzer.
                    _statisticsCalculator.ProcessCounter
                    (
                        analyzerResultStatistics,
                        (DateTime)analyzerCounter["_interval_start_date"],
                        CastValue<Int32>(analyzerCounter["_claim_id"]),
                        CastValue<Int32>(analyzerCounter["_technology_id"]),
                        analyzerId,
                        0,
                        _analyzerInformationRegistry.GetAnalyzerInformation(analyzerId)?.RiskCategory??0,
                        CastValue<Int32>(analyzerCounter["_count"])
                    );
                }

                // Table 0 holds the overall total count, and table 1 the interval counters handled
                // above.
                return _statisticsCalculator.FinishStatisticsCalculation(analyzerResultStatistics,(Int32)dataResult.Tables[0].Rows[0][ANALYZE_STATISTICS_TOTAL_COUNT_INDEX]);
            }
        }
        #endregion
    }
}
