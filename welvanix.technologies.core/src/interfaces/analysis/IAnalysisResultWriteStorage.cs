using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for writing analysis results.
    /// </summary>
    public interface IAnalysisResultWriteStorage : IFeature
    {
        /// <summary>
        /// Creates a new database item for storing object analysis results.
        /// </summary>
        /// <param name="userId">The identifier of the user who created the analysis.</param>
        /// <param name="mode">The analysis mode.</param>
        /// <param name="scans">An array of scans related to the analysis.</param>
        /// <returns>A new analysis identifier.</returns>
        int CreateAnalysis(int userId, int mode, ScanInformationData[] scans);

        /// <summary>
        /// Sets the analyzer list for a given analysis.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis to update.</param>
        /// <param name="analyzerIds">The analyzer list.</param>
        void SetAnalysisAnalyzerIds(int analysisId, string[] analyzerIds);

        /// <summary>
        /// Writes a complete object analysis result into the database.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis process.</param>
        /// <param name="objectAnalysisResults">Object analysis results.</param>
        void WriteObjectAnalysisResult(int analysisId, ResourceAnalysisResultData[] objectAnalysisResults);

        /// <summary>
        /// Removes all finished modify actions from the analysis result store.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis process.</param>
        /// <param name="saveModificationDetails"><see langword="true"/> when details must be saved; otherwise <see langword="false"/>.</param>
        void RemoveFinishedModifyActions(int analysisId, bool saveModificationDetails = true);

        /// <summary>
        /// Marks the analysis as closed.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis process.</param>
        /// <param name="result">The closure result.</param>
        void CloseAnalysis(int analysisId, int result);

        /// <summary>
        /// Calculates the statistics of the analysis.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis process.</param>
        void CalculateAnalysisStatistics(int analysisId);

        /// <summary>
        /// Deletes the analysis.
        /// </summary>
        /// <param name="analysisId">The unique identifier of the analysis process.</param>
        void DeleteAnalysis(int analysisId);
    }
}
