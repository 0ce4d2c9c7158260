using welvanix.core.framework.attributes;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.statistics;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for reading analysis results.
    /// </summary>
    [ExpressionStandardVariable("services.storages.Analysis")]
    public interface IAnalysisResultReadStorage : IFeature, IStatisticsSource
    {
        /// <summary>
        /// Gets the list of available analyses.
        /// </summary>
        /// <returns>A list of available analyses.</returns>
        AnalysisInformationData[] GetAllAvailableAnalyses();

        /// <summary>
        /// Reads object analysis results for all children of the specified parent object.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the requested analysis.</param>
        /// <param name="scanId">The scan to collect results from.</param>
        /// <param name="parentObjectId">The parent object identifier for children search.</param>
        /// <returns>An array of object analysis results.</returns>
        ResourceAnalysisResultData[] ReadChildrenObjectAnalysisResults(int analysisId, int scanId, int parentObjectId);

        /// <summary>
        /// Queries object analysis results.
        /// </summary>
        /// <param name="analysisIds">The executed analysis identifiers.</param>
        /// <param name="queryData">The storage query to use.</param>
        /// <param name="queryId">The unique identifier of the query to use.</param>
        bool QueryAnalysisResults(int[] analysisIds, StorageQueryData queryData, System.Guid queryId);

        /// <summary>
        /// Gets a query counters for the specified analyses.
        /// </summary>
        /// <param name="analysisIds">The executed analysis identifiers.</param>
        /// <param name="queryData">The storage query to use.</param>
        /// <returns>A query counters for the specified analyses.</returns>
        AnalysisQueryCountersData GetQueryCounters(int[] analysisIds, StorageQueryData queryData);

        /// <summary>
        /// Gets the number of objects analyzed by a specific analyzer in an analysis.
        /// </summary>
        /// <param name="analysisId">The identifier of the executed analysis.</param>
        /// <param name="analyzerId">The identifier of the analyzer.</param>
        /// <returns>The number of analyzed objects.</returns>
        int GetAnalyzerObjectCount(int analysisId, string analyzerId);
    }
}
