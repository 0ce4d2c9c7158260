/*
 * Keeps the result state of one analysis run for object tree analyzers. The constructor loads the
 * analyzers named in the top-down and bottom-up id lists into a dictionary keyed by AnalyzerId.
 * Added results go into a cache keyed by ResourceId and into a buffer that is written to storage
 * once it holds more than MaxUnsavedResultCount entries. Lookups check the cache first, fall back
 * to storage and cache what they find. One lock guards the cache and the buffer, and Dispose
 * writes whatever is still buffered.
 */
using welvanix.core.framework.data.query;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace welvanix.technologies.core.analyzers
{
    public sealed class ObjectTreeAnalyzerContext : IDisposable
    {
        /// <summary>
        /// saveResults flushes only when the buffer count is strictly greater than this, so the
        /// write happens at the 201st pending entry rather than the 200th.
        /// </summary>
        private const int MaxUnsavedResultCount = 200;

        /// <summary>
        /// Guards both resourceAnalysisResults and unsavedResults, including the storage writes
        /// made from saveResults and Dispose.
        /// </summary>
        private readonly Object resultAccess = new Object();

        private readonly int analysisId;
        private readonly int scanId;
        private readonly IAnalysisResultWriteStorage analysisResultWriteStorage;
        private readonly IAnalysisResultReadStorage analysisResultReadStorage;
        private readonly IUniqueIdProvider uniqueIdProvider;

        /// <summary>
        /// Keyed by ResourceId, so a later result for the same resource replaces the cached one.
        /// </summary>
        private readonly Dictionary<int, ResourceAnalysisResultData> resourceAnalysisResults =
            new Dictionary<int, ResourceAnalysisResultData>();

        private readonly List<ResourceAnalysisResultData> unsavedResults =
            new List<ResourceAnalysisResultData>(MaxUnsavedResultCount);

        /// <summary>
        /// Kept as Int64 so it can be updated with Interlocked.Add and read with Interlocked.Read.
        /// </summary>
        private Int64 analysisResultCount;

        public Dictionary<String, IObjectTreeAnalyzer> Analyzers { get; }
        public Int32 AnalysisResultCount => (Int32)Interlocked.Read(ref analysisResultCount);
        public ServiceManager ServiceManager { get; }

        public ObjectTreeAnalyzerContext(
            Int32 analysisId,
            Int32 scanId,
            String[] topDownAnalyzerIds,
            String[] bottomUpAnalyzerIds,
            ServiceManager serviceManager)
        {
            this.analysisId = analysisId;
            this.scanId = scanId;
            ServiceManager = serviceManager;
            analysisResultWriteStorage = ServiceManager.GetFeature<IAnalysisResultWriteStorage>();
            analysisResultReadStorage = ServiceManager.GetFeature<IAnalysisResultReadStorage>();
            uniqueIdProvider = ServiceManager.GetFeature<IUniqueIdProvider>();
            // Union drops ids that appear in both lists. ToDictionary throws if the registry
            // returns two analyzers with the same AnalyzerId.
            var analyzerIds = topDownAnalyzerIds.Union(bottomUpAnalyzerIds).ToArray();
            Analyzers = ServiceManager.GetFeature<IAnalyzerRegistry>()
                .GetAnalyzers<IObjectTreeAnalyzer>(analyzerIds)
                .ToDictionary(analyzer => analyzer.AnalyzerId, analyzer => analyzer);
        }

        public Int32 GetNextAnalysisResultId()
        {
            // Each analysis gets its own id sequence through the key, for example
            // "welvanix.analysis.42" for analysis 42.
            return (Int32)uniqueIdProvider.GetNextId($"{"welvanix.analysis"}.{analysisId}", 1000);
        }

        public void AddResourceAnalysisResult(ResourceAnalysisResultData result)
        {
            // The null-conditional checks matter here. If Warnings is null, null == 0 is false, so
            // a result with no analyzer results and null warnings is still stored.
            if (result.AnalyzerResults.Count == 0 && result.Warnings?.Length == 0 && result.Errors?.Length == 0)
                return;
            lock (resultAccess)
            {
                // The analysis id is stamped before caching and buffering, so stored records carry
                // this context's analysis id.
                setAnalysisId(result);
                resourceAnalysisResults[result.ResourceId] = result;
                // Counts actions plus hints across analyzer results. For example, one analyzer
                // result with 3 actions and 1 hint and another with 0 actions and 2 hints add 6.
                Interlocked.Add(ref analysisResultCount,
                    result.AnalyzerResults.Values.Sum(ar => ar.Actions.Length + ar.Hints.Length));
                unsavedResults.Add(result);
                // The storage write runs inside the lock, so other callers block until it
                // completes.
                saveResults();
            }
        }

        public void AddResourceAnalysisResults(ResourceAnalysisResultData[] results)
        {
            lock (resultAccess)
            {
                foreach (var result in results)
                {
                    if (result.AnalyzerResults.Count == 0
                        && result.Warnings?.Length == 0
                        && result.Errors?.Length == 0)
                        continue;
                    setAnalysisId(result);
                    resourceAnalysisResults[result.ResourceId] = result;
                    Interlocked.Add(ref analysisResultCount,
                        result.AnalyzerResults.Values.Sum(ar => ar.Actions.Length + ar.Hints.Length));
                    unsavedResults.Add(result);
                }

                // saveResults is called once after the whole batch, so the buffer can grow well
                // past the threshold before being written in a single call.
                saveResults();
            }
        }

        public ResourceAnalysisResultData GetResourceAnalysisResult(Int32 resourceId)
        {
            ResourceAnalysisResultData result;
            lock (resultAccess)
            {
                // A cache hit returns without touching storage.
                if (resourceAnalysisResults.TryGetValue(resourceId, out result))
                    return result;
            }

            // On a cache miss, storage is queried outside the lock for this analysis filtered on
            // ResourceId. A null query result gives null through ?.
            result = ServiceManager.ReceiveQueryStorageData<ResourceAnalysisResultData>(queryId =>
                analysisResultReadStorage.QueryAnalysisResults(new[] { analysisId },
                    new StorageQueryData
                    {
                        Query = new QueryData
                        {
                            Operation = 256,
                            Name = "ResourceId",
                            Value = resourceId.ToString()
                        }
                    }, queryId)
            )?.FirstOrDefault();
            if (result != null)
            {
                lock (resultAccess)
                {
                    // Only found results are cached, so repeated misses query storage again each
                    // time.
                    resourceAnalysisResults[resourceId] = result;
                }
            }

            return result;
        }

        public ResourceAnalysisResultData[] GetResourceChildrenAnalysisResults(Int32 parentResourceId)
        {
            var result = new List<ResourceAnalysisResultData>();
            lock (resultAccess)
            {
                foreach (var res in resourceAnalysisResults.Values)
                {
                    if (res.ParentResourceId == parentResourceId)
                        result.Add(res);
                }

                // Storage is always read as well, since the cache may hold only some children.
            }

            // Entries read from storage are added only when no entry with the same ResourceId
            // is cached; a cached entry is kept.
            var stored = analysisResultReadStorage.ReadChildrenObjectAnalysisResults(analysisId, scanId, parentResourceId);
            // The storage read above runs without the lock, so results added concurrently may
            // already be cached by the time the loop runs.
            lock (resultAccess)
            {
                foreach (var res in stored)
                {
                    // A cached entry wins over the stored one. If it has this parent, it was
                    // already added to the result in the first pass.
                    if (resourceAnalysisResults.ContainsKey(res.ResourceId))
                        continue;
                    resourceAnalysisResults[res.ResourceId] = res;
                    result.Add(res);
                }
            }

            return result.ToArray();
        }

        private void setAnalysisId(ResourceAnalysisResultData result)
        {
            // Only the result and its actions receive the id; hints are left unchanged.
            result.AnalysisId = analysisId;
            foreach (var analyzerResult in result.AnalyzerResults.Values)
            {
                foreach (var action in analyzerResult.Actions)
                {
                    action.AnalysisId = analysisId;
                }
            }
        }

        private void saveResults()
        {
            if (unsavedResults.Count > MaxUnsavedResultCount)
            {
                // ToArray hands storage a copy, so clearing the buffer afterwards does not affect
                // what was written.
                analysisResultWriteStorage.WriteObjectAnalysisResult(analysisId, unsavedResults.ToArray());
                unsavedResults.Clear();
            }
        }

        public void Dispose()
        {
            lock (resultAccess)
            {
                // Writes the remainder regardless of the threshold; results still buffered are
                // persisted only here.
                if (unsavedResults.Count > 0)
                {
                    analysisResultWriteStorage.WriteObjectAnalysisResult(analysisId, unsavedResults.ToArray());
                    unsavedResults.Clear();
                }

                // After disposal, lookups miss the cache and go to storage.
                resourceAnalysisResults.Clear();
            }
        }
    }
}
