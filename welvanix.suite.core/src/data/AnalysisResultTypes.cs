namespace welvanix.suite.core.data
{
    /// <summary>
    /// This class contains the list of the analysis results that can be obtained from the report tool configuration.
    /// </summary>
    [welvanix.core.framework.attributes.PocoClass]
    public static class AnalysisResultTypes
    {
        /// <summary>
        /// Report analysis results for <see cref="welvanix.technologies.core.data.analyzer.AnalyzerCountersData" />.
        /// </summary>
        public const string AnalyzerCounters = "analyzerCounters";

        /// <summary>
        /// Report analysis results for <see cref="welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData" />.
        /// </summary>
        public const string ObjectAnalysisResults = "objectAnalysisResults";
    }
}
