using System;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents a system analyzer.
    /// </summary>
    public interface ISystemAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Starts the analysis.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="result">The currently used result of the analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="isCanceled">A callback function to determine whether the current analysis process is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save a completed resource analysis result.</param>
        void StartAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, object analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult);

        /// <summary>
        /// Finishes the analysis.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="result">The currently used result of the analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="isCanceled">A callback function to determine whether the current analysis process is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save a completed resource analysis result.</param>
        void FinishAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, object analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult);
    }
}
