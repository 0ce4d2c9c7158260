using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data.analyzer;
using System;
using System.Collections.Generic;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines method that allow consuming the analysis results associated to a tool collection execution.
    /// </summary>
    public interface IToolAnalysisResults : IFeature
    {
        /// <summary>
        /// Gets the list of tool scan identifiers contained in a tool execution collection.
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <returns>The tool scan identifiers.</returns>
        int[] GetToolScanIds(Guid toolCollectionId);

        /// <summary>
        /// Gets the list of analysis identifiers contained in a tool execution collection.
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <returns>The analysis identifiers.</returns>
        int[] GetToolAnalysisIds(Guid toolCollectionId);

        /// <summary>
        /// Gets the analysis statistic counters.
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <returns>The analysis statistic counters, the counter title is the key.</returns>
        /// <exception cref="ArgumentNullException">if <paramref name="toolCollectionId" /> is null.</exception>
        Dictionary<string, int> GetAnalysisStatisticCounters(Guid toolCollectionId);

        /// <summary>
        /// Gets the analysis query counters.
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <param name="query">The results query data. This parameter should not contain a paging criteria.</param>
        /// <returns>The analysis query statistic counters.</returns>
        /// <exception cref="ArgumentNullException">if any parameter is null.</exception>
        AnalysisQueryCountersData GetAnalysisQueryCounters(Guid toolCollectionId, StorageQueryData query);

        /// <summary>
        /// Gets a subset of the scan analysis results for a specific tool collection id.
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <param name="analyzerIds">The storage resource analyzer identifiers of the analysis that should be returned. When null, all analysis are returned.</param>
        /// <param name="startIndex">The start index of the first data element to return.</param>
        /// <param name="count">The number of elements in the set to return.</param>
        /// <returns>The data set.</returns>
        /// <exception cref="ArgumentNullException">if <paramref name="toolCollectionId" /> is null.</exception>
        /// <exception cref="ArgumentException">if <paramref name="analyzerIds" /> is an empty array.</exception>
        /// <exception cref="ArgumentOutOfRangeException">if <paramref name="startIndex" /> or <paramref name="count" /> is a negative number.</exception>
        ResourceAnalysisResultData[] GetAnalysisResults(Guid toolCollectionId,
                                                        string[] analyzerIds, int startIndex, int count);

        /// <summary>
        /// Gets a subset of the scan analysis results for a specific tool collection id with the support of filtering by
        /// resource name, resource types, analyzer (<see cref="welvanix.technologies.core.data.analyzer.ResourceAnalysisDefinitionData" />) name/id, analyzer categories (<see cref="welvanix.technologies.core.constants.ResourceAnalyzers" />).
        /// </summary>
        /// <param name="toolCollectionId">The storage tool collection execution identifier.</param>
        /// <param name="query">The results query data.</param>
        /// <returns>The data set.</returns>
        /// <exception cref="ArgumentNullException">if the <paramref name="query" /> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">if the paging at the <paramref name="query" /> is incorrectly defined.</exception>
        ResourceAnalysisResultData[] GetAnalysisResults(Guid toolCollectionId, StorageQueryData query);
    }
    
}
