/*
 * Reads a tool collection's task pipeline variables and turns the stored results of system scan
 * and system analysis tasks into scan ids, analysis ids, per-analyzer object counts, query
 * counters and analysis result records. Every public method except GetToolScanIds starts from
 * getAnalyzerAnalysisIds, which maps each analyzer id to the analysis ids of tasks whose result
 * reports IsCreated. The public methods then merge or filter that map before calling the read
 * storage. Result records come from queryAnalysisResults, which opens a queue receiver stream
 * before starting the storage query and drains it until Read returns false.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication.stream;
using welvanix.suite.core.interfaces;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.suite.core.services
{
    public sealed class ToolAnalysisResultsService
        : Service, IToolAnalysisResults, IFeature
    {
        /// <summary>
        /// Used only in getAnalyzerAnalysisIds, where it round-trips each task's untyped Parameter
        /// into a SystemAnalysisTaskParameter.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer;

        /// <summary>
        /// Source of the collection's pipeline variables; both id lookups keep only
        /// TaskConfigurationData entries of one TaskTypeId.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;

        /// <summary>
        /// Supplies object counts, query counters and streamed result records for lists of analysis
        /// ids.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultReadStorage analysisResultReadStorage;

        public int[] GetToolScanIds(Guid toolCollectionId)
        {
            TaskConfigurationData[] systemScanTasks = taskPipelineStorage
                .GetVariables(toolCollectionId)
                .Values.OfType<TaskConfigurationData>()
                .Where(tc => tc.TaskTypeId == "welvanix.scanner.system")
                .ToArray();
            // A set, so two scan tasks reporting the same ScanId yield one entry.
            HashSet<int> scanIds = new HashSet<int>();
            foreach (TaskConfigurationData systemScanTask in systemScanTasks)
            {
                // Like the analysis path, the stored result arrives either as a live
                // SystemScanTaskResult or as a Newtonsoft JObject; a task with no result yet is skipped.
                object value = systemScanTask.PreviousResult?.Value;
                if (value == null)
                {
                    continue;
                }
                // A JObject is converted with ToObject; any other non-null value is cast directly.
                // Unlike getAnalyzerAnalysisIds there is no catch here, so a value of another type
                // makes the cast throw out of this method.
                Newtonsoft.Json.Linq.JObject jObject = value as Newtonsoft.Json.Linq.JObject;
                SystemScanTaskResult scanTaskResult = jObject != null
                    ? jObject.ToObject<SystemScanTaskResult>()
                    : (SystemScanTaskResult)value;
                // Scans whose result does not report IsCreated are left out.
                if (scanTaskResult.IsCreated)
                {
                    scanIds.Add(scanTaskResult.ScanId);
                }
            }
            return scanIds.ToArray();
        }

        public int[] GetToolAnalysisIds(Guid toolCollectionId)
        {
            Dictionary<string, List<int>> analyzerAnalysisIds = getAnalyzerAnalysisIds(toolCollectionId);
            // Flattening into a set means an analysis listed under several analyzers is returned
            // once.
            HashSet<int> analysisIds = new HashSet<int>();
            foreach (List<int> list in analyzerAnalysisIds.Values)
            {
                foreach (int analysisId in list)
                {
                    analysisIds.Add(analysisId);
                }
            }
            return analysisIds.ToArray();
        }

        /// <summary>
        /// Sums GetAnalyzerObjectCount over every analysis id listed under each analyzer; for
        /// example, analyzer "x" with ids 4 and 7 returning 10 and 3 gives "x" mapped to 13.
        /// Analyzers with no created analysis get no key.
        /// </summary>
        public Dictionary<string, int> GetAnalysisStatisticCounters(Guid toolCollectionId)
        {
            Dictionary<string, List<int>> analyzerAnalysisIds = getAnalyzerAnalysisIds(toolCollectionId);
            Dictionary<string, int> counters = new Dictionary<string, int>();
            foreach (KeyValuePair<string, List<int>> analyzerAnalysis in analyzerAnalysisIds)
            {
                foreach (int analysisId in analyzerAnalysis.Value)
                {
                    int count = analysisResultReadStorage.GetAnalyzerObjectCount(analysisId, analyzerAnalysis.Key);
                    int counter;
                    // The first id seen for an analyzer stores its count; later ids add to it.
                    if (counters.TryGetValue(analyzerAnalysis.Key, out counter))
                    {
                        counters[analyzerAnalysis.Key] = counter + count;
                    }
                    else
                    {
                        counters[analyzerAnalysis.Key] = count;
                    }
                }
            }
            return counters;
        }

        public AnalysisQueryCountersData GetAnalysisQueryCounters(Guid toolCollectionId, StorageQueryData query)
        {
            Dictionary<string, List<int>> analyzerAnalysisIds = getAnalyzerAnalysisIds(toolCollectionId);
            // All analysis ids are merged into one set, so the caller's query runs over every
            // analyzer's analyses with no filtering by analyzer.
            int[] analysisIds = analyzerAnalysisIds.Values
                .Aggregate(new HashSet<int>(), (hashSet, ids) =>
                {
                    hashSet.UnionWith(ids);
                    return hashSet;
                })
                .ToArray();
            return analysisResultReadStorage.GetQueryCounters(analysisIds, query);
        }

        public ResourceAnalysisResultData[] GetAnalysisResults(Guid toolCollectionId, string[] analyzerIds,
            int startIndex, int count)
        {
            Dictionary<string, List<int>> analyzerAnalysisIds = getAnalyzerAnalysisIds(toolCollectionId);
            // Keeps only analyzers matching one of analyzerIds, ignoring case; if none match, the
            // map is empty and queryAnalysisResults returns an empty array without querying
            // storage.
            analyzerAnalysisIds = analyzerAnalysisIds
                .Where(kvp => analyzerIds.Contains(kvp.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            // The query restricts AnalysisAnalyzerId to the same list, pages by startIndex and
            // count, and sorts by Uri.
            StorageQueryData query = new StorageQueryData
            {
                Query = new QueryData
                {
                    Operation = QueryData.ValueInListOperation,
                    Name = "AnalysisAnalyzerId",
                    Values = analyzerIds,
                },
                Paging = new QueryResultPagingData
                {
                    StartIndex = startIndex,
                    Count = count,
                },
                Sorting = new SortQueryResultData
                {
                    Name = "Uri",
                    Direction = 0,
                }
            };
            return queryAnalysisResults(analyzerAnalysisIds, query);
        }

        public ResourceAnalysisResultData[] GetAnalysisResults(Guid toolCollectionId,
            StorageQueryData query)
        {
            // Uses every created analysis of the collection and passes the caller's query through
            // unchanged.
            Dictionary<string, List<int>> analyzerAnalysisIds = getAnalyzerAnalysisIds(toolCollectionId);
            return queryAnalysisResults(analyzerAnalysisIds, query);
        }

        private ResourceAnalysisResultData[] queryAnalysisResults(Dictionary<string, List<int>> analyzerAnalysisIds,
            StorageQueryData query)
        {
            List<ResourceAnalysisResultData> results = new List<ResourceAnalysisResultData>();
            // Collects each analysis id once, whichever analyzers list it.
            var analysisIds = analyzerAnalysisIds.Values.Aggregate(
                new List<int>(), (list, cur) => list.Union(cur).ToList()).Distinct().ToArray();
            // With no analyses, neither a stream nor a storage query is started.
            if (0 == analysisIds.Length)
            {
                return results.ToArray();
            }
            // A fresh id per call names the receiving queue; the stream exists before the same id
            // is handed to QueryAnalysisResults.
            Guid instanceId = Guid.NewGuid();
            using (QueueReceiverStream<ResourceAnalysisResultData> stream
                = new QueueReceiverStream<ResourceAnalysisResultData>(ServiceManager, instanceId.ToString(), 120))
            {
                // If the storage call returns false nothing is read and an empty array is
                // returned.
                if (analysisResultReadStorage.QueryAnalysisResults(analysisIds, query, instanceId))
                {
                    while (true)
                    {
                        ResourceAnalysisResultData result;
                        // Read returning false ends the loop; the using block then disposes the
                        // stream.
                        if (!stream.Read(out result))
                        {
                            break;
                        }
                        results.Add(result);
                    }
                }
            }
            return results.ToArray();
        }

        private Dictionary<string, List<int>> getAnalyzerAnalysisIds(Guid toolCollectionId)
        {
            // Only system analyzer tasks contribute; other task types in the variables are
            // ignored.
            TaskConfigurationData[] analysisTasks = taskPipelineStorage
                .GetVariables(toolCollectionId)
                .Values.OfType<TaskConfigurationData>()
                .Where(tc => tc.TaskTypeId == "welvanix.analyzer.system")
                .ToArray();
            Dictionary<string, List<int>> analyzerAnalysisIds = new Dictionary<string, List<int>>();
            foreach (TaskConfigurationData analysisTask in analysisTasks)
            {
                try
                {
                    // Serializing and deserializing converts whatever object shape Parameter holds
                    // into the typed parameter class.
                    SystemAnalysisTaskParameter parameters = objectSerializer.Deserialize<SystemAnalysisTaskParameter>(
                        objectSerializer.Serialize<object>(analysisTask.Parameter, false), true);
                    var previousResultValue = analysisTask.PreviousResult.Value;
                    SystemAnalysisTaskResult result;
                    // The type is matched by its simple name "JObject" and converted with
                    // ToObject; any other value is cast directly.
                    if (previousResultValue.GetType().Name == "JObject")
                    {
                        result = ((Newtonsoft.Json.Linq.JObject)previousResultValue).ToObject<SystemAnalysisTaskResult>();
                    } else
                    {
                        result = (SystemAnalysisTaskResult)analysisTask.PreviousResult.Value;
                    }
                    
                    // Tasks whose analysis was not created add nothing to the map.
                    if (!result.IsCreated)
                    {
                        continue;
                    }
                    // The four analyzer id lists are unioned, so an id repeated across lists is
                    // visited once; for example, SystemAnalyzerIds ["a"] and BottomUpAnalyzerIds
                    // ["a","b"] add this AnalysisId once under "a" and once under "b". Only
                    // SystemAnalyzerIds lacks a null fallback, so a null there throws and is
                    // handled by the catch below.
                    foreach (string analyzerId in parameters.SystemAnalyzerIds
                        .Union(parameters.BottomUpAnalyzerIds ?? new string[0])
                        .Union(parameters.TopDownAnalyzerIds ?? new string[0])
                        .Union(parameters.AclAnalyzerIds ?? new string[0])
                        .Distinct().ToArray())
                    {
                        List<int> ids;
                        if (!analyzerAnalysisIds.TryGetValue(analyzerId, out ids))
                        {
                            ids = new List<int>();
                            analyzerAnalysisIds.Add(analyzerId, ids);
                        }
                        ids.Add(result.AnalysisId);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing PreviousResult, a failed cast or failed
                    // deserialization, only logs the message and skips that task, so the returned
                    // map can be partial.
                    LogError(ex.Message);
                }
            }
            return analyzerAnalysisIds;
        }
    }
}
