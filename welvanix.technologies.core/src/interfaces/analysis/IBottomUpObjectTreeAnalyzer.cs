using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents a bottom-up object tree analyzer.
    /// </summary>
    public interface IBottomUpObjectTreeAnalyzer : IObjectTreeAnalyzer, IAnalyzer
    {
        /// <summary>
        /// Analyzes a resource object.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="resource">A resource instance to analyze.</param>
        /// <param name="resourceAnalysisResult">An object analysis result instance.</param>
        /// <param name="childrenResources">A resource list containing child resources of the specified parent.</param>
        /// <param name="childrenAnalysisResults">An object analysis result list containing analysis results of child resources of the specified parent.</param>
        /// <returns>An analysis result instance or null when the analyzer needs no specific result.</returns>
        AnalyzerResultData AnalyzeBottomUpResource(
            ServiceManager serviceManager,
            object analyzerConfiguration,
            ResourceData resource,
            ResourceAnalysisResultData resourceAnalysisResult,
            ResourceData[] childrenResources,
            ResourceAnalysisResultData[] childrenAnalysisResults
        );
    }
}
