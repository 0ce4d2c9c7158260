using welvanix.core.framework.attributes;
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents account analyzers.
    /// </summary>
    public interface IAccountAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Gets the execution order of the analyzer for account analysis.
        /// </summary>
        int AnalyzerOrder { get; }

        /// <summary>
        /// If this method returns an analyzer configuration object, the main analysis service performs scanner credential check by calling <see cref="welvanix.core.framework.interfaces.networking.ICrossDomainAccessManager"/> methods.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="analyzerConfiguration">A configuration instance stored under the result of <see cref="IAnalyzer.AnalyzerId"/>.</param>
        /// <returns>Returns a new analyzer configuration instance when defined credentials are required or null when not required.</returns>
        object GetAccountAnalyzerConfiguration(
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter parameter,
            System.Collections.Generic.Dictionary<string, object> analyzerConfiguration
        );

        /// <summary>
        /// This method is called before starting the analysis.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <returns>An analysis context instance that is used during the current analysis.</returns>
        object InitializeAccountAnalysis(
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter parameter,
            object analyzerConfiguration
        );

        /// <summary>
        /// This method returns queries for account analysis.
        /// </summary>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current account analysis process.</param>
        /// <param name="analysisContext">An analysis context instance for the current account analysis process.</param>
        /// <returns>Queries for account analysis.</returns>
        QueryData GetAccountQuery(
            object analyzerConfiguration,
            object analysisContext);

        /// <summary>
        /// Performs an account analysis.
        /// </summary>
        /// <param name="result">The result instance of the whole analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="analysisContext">An analysis context instance for the current analysis process.</param>
        /// <param name="account">The account to analyze.</param>
        /// <returns>
        /// Returns an analysis result instance or null when the analyzer needs no specific result.
        /// </returns>
        AnalyzerResultData AnalyzeAccount(
            SystemAnalysisTaskResult result,
            object analyzerConfiguration,
            object analysisContext,
            AccountData account
        );

        /// <summary>
        /// Handles the cases where an analyzed account has only limited information about it (for well-known accounts, such as NT AUTHORITY\SYSTEM).
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analysisContext">The currently used analysis context object.</param>
        /// <param name="analyzerResult">An analysis result instance created by another analyzer.</param>
        /// <param name="account">The account the analysis result belongs to.</param>
        void HandleWellKnownAccount(
            object analyzerConfiguration,
            object analysisContext,
            AnalyzerResultData analyzerResult,
            AccountData account
        );

        /// <summary>
        /// This method is called after the complete analysis.
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analysisContext">The currently used analysis context object.</param>
        void FinishAccountAnalysis(
            object analyzerConfiguration,
            object analysisContext
        );
    }
}
