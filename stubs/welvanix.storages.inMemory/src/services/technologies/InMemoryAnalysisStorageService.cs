// Stand-in for SQL Server: the analyses in memory, in place of 028's MsSqlAnalysisStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Analyses with one result per resource URI (the first written wins). Counters are counted from the results when
    /// asked for, so calculating statistics has nothing to store; queries run through the project's
    /// InMemoryObjectAnalysisResultQueryProcessor.
    /// </summary>
    public sealed class InMemoryAnalysisStorageService : InMemoryStorageService, IAnalysisResultReadStorage, IAnalysisResultWriteStorage
    {
        private sealed class Analysis
        {
            public AnalysisInformationData Information;
            public DateTime EndTime;
            public readonly Dictionary<string, ResourceAnalysisResultData> Results = new Dictionary<string, ResourceAnalysisResultData>();
        }

        private readonly Dictionary<int, Analysis> analyses = new Dictionary<int, Analysis>();

        /// <summary>Tells whether a modify action has been carried out without error (set by the plugin: the documentation storage).</summary>
        internal Func<Guid, bool> IsModifyActionFinished = modifyActionId => false;

        protected override string[] ServiceNames { get; } = { "welvanix.analyzer.analysisReadStorage", "welvanix.analyzer.analysisWriteStorage" };

        public int CreateAnalysis(int userId, int mode, ScanInformationData[] scans)
        {
            var analysis = new Analysis { Information = new AnalysisInformationData { AnalysisId = (int)NextId("technologies.analyses"), UserId = userId, Mode = mode, StartTime = currentTime.GetCurrentUtcTime(), ScanIds = scans?.Select(scan => scan.ScanId).ToArray() ?? new int[0], AnalyzerIds = new string[0] } };
            lock (access)
                analyses[analysis.Information.AnalysisId] = analysis;
            return analysis.Information.AnalysisId;
        }

        public void SetAnalysisAnalyzerIds(int analysisId, string[] analyzerIds)
        {
            if (analyzerIds?.Length > 0)
                lock (access)
                    analysis(analysisId).Information.AnalyzerIds = analyzerIds;
        }

        public void WriteObjectAnalysisResult(int analysisId, ResourceAnalysisResultData[] objectAnalysisResults)
        {
            lock (access)
                foreach (var result in objectAnalysisResults ?? new ResourceAnalysisResultData[0])
                    if (!analysis(analysisId).Results.ContainsKey(result.Uri))
                    {
                        var stored = Copy(result);
                        stored.AnalysisId = analysisId;
                        analysis(analysisId).Results[result.Uri] = stored;
                    }
        }

        /// <summary>Takes out the modify actions carried out without error; the results keep their other actions.</summary>
        public void RemoveFinishedModifyActions(int analysisId, bool saveModificationDetails = true)
        {
            if (analysisId < 1)
                return;
            lock (access)
                foreach (var analyzerResult in analysis(analysisId).Results.Values.SelectMany(result => result.AnalyzerResults.Values))
                    analyzerResult.Actions = analyzerResult.Actions.Where(action => !IsModifyActionFinished(action.ModifyActionId)).ToArray();
        }

        public void CloseAnalysis(int analysisId, int result)
        {
            uniqueIdProvider.DeleteContext($"welvanix.analysis.{analysisId}");
            lock (access)
            {
                analysis(analysisId).EndTime = currentTime.GetCurrentUtcTime();
                analysis(analysisId).Information.Result = result;
            }
        }

        /// <summary>The counters are counted when asked for, so there is nothing to calculate; for an analysis not held (-1 for a manual modification) nothing changes either, as in the SQL procedure.</summary>
        public void CalculateAnalysisStatistics(int analysisId)
        {
        }

        public void DeleteAnalysis(int analysisId)
        {
            lock (access)
                analyses.Remove(analysisId);
        }

        public AnalysisInformationData[] GetAllAvailableAnalyses()
        {
            lock (access)
                return analyses.Values.Where(analysis => analysis.EndTime > DateTime.MinValue).Select(analysis =>
                {
                    var information = Copy(analysis.Information);
                    information.Duration = analysis.EndTime - information.StartTime;
                    return information;
                }).ToArray();
        }

        public ResourceAnalysisResultData[] ReadChildrenObjectAnalysisResults(int analysisId, int scanId, int parentObjectId)
        {
            lock (access)
                return analysis(analysisId).Results.Values.Where(result => result.ScanId == scanId && result.ParentResourceId == parentObjectId).Select(Copy).ToArray();
        }

        /// <summary>The matching results of the page asked for, ordered by URI (the only order the MS-SQL storage knows).</summary>
        public bool QueryAnalysisResults(int[] analysisIds, StorageQueryData queryData, Guid queryId)
        {
            if (queryData.Sorting != null && queryData.Sorting.Name != "ObjectUri" && queryData.Sorting.Name != "ResourceUri")
                throw new NotSupportedException($"The value name '{queryData.Sorting.Name}' is not supported for sorting!");
            return ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(InMemoryQuery.Sort(Matching(analysisIds, queryData.Query), result => result.Uri, queryData.Sorting), queryData.Paging).Select(Copy).ToArray());
        }

        public AnalysisQueryCountersData GetQueryCounters(int[] analysisIds, StorageQueryData queryData)
        {
            var all = Matching(analysisIds, null);
            var filtered = Matching(analysisIds, queryData.Query);
            var counters = new AnalysisQueryCountersData
            {
                TotalObjectCount = all.Length, FilteredObjectCount = filtered.Length,
                TotalActionCount = all.Sum(actionCount), FilteredActionCount = filtered.Sum(actionCount),
                TotalHintCount = all.Sum(hintCount), FilteredHintCount = filtered.Sum(hintCount)
            };
            foreach (var analyzer in filtered.SelectMany(result => result.AnalyzerResults).GroupBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase))
                counters.FilteredAnalyzerCounters[analyzer.Key] = new AnalyzerCounterData { AnalyzerId = analyzer.Key, ObjectCount = analyzer.Count(), ActionCount = analyzer.Sum(entry => entry.Value.Actions.Length), HintCount = analyzer.Sum(entry => entry.Value.Hints.Length) };
            return counters;
        }

        public int GetAnalyzerObjectCount(int analysisId, string analyzerId)
        {
            lock (access)
                return analysis(analysisId).Results.Values.Count(result => result.AnalyzerResults.ContainsKey(analyzerId));
        }

        public StatisticsData GetStatistics(QueryStatisticsData queryStatistics) => throw new NotSupportedException("Analysis statistics over time are not served by the in-memory storage.");

        /// <summary>The results of the analyses that match the query (all for none).</summary>
        internal ResourceAnalysisResultData[] Matching(int[] analysisIds, QueryData query)
        {
            lock (access)
                return analysisIds.Where(analyses.ContainsKey).SelectMany(analysisId => analyses[analysisId].Results.Values)
                    .Where(result => InMemoryQuery.Matches(new InMemoryObjectAnalysisResultQueryProcessor(result), query)).ToArray();
        }

        private Analysis analysis(int analysisId) => analyses.TryGetValue(analysisId, out var found) ? found : throw new KeyNotFoundException($"Analysis {analysisId} does not exist.");

        private static int actionCount(ResourceAnalysisResultData result) => result.AnalyzerResults.Values.Sum(analyzerResult => analyzerResult.Actions.Length);

        private static int hintCount(ResourceAnalysisResultData result) => result.AnalyzerResults.Values.Sum(analyzerResult => analyzerResult.Hints.Length);
    }
}
