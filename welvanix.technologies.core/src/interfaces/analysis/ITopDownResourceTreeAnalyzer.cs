using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents a top-down object tree analyzer.
    /// </summary>
    public interface ITopDownResourceTreeAnalyzer : IObjectTreeAnalyzer, IAnalyzer
    {
        /// <summary>
        /// Analyzes a resource object.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="parentResource">A resource that represents the parent object of the specified one.</param>
        /// <param name="resource">A resource instance to analyze.</param>
        /// <param name="resourceAnalysisResult">An object analysis result instance.</param>
        /// <returns>An analysis result instance or null when the analyzer needs no specific result.</returns>
        AnalyzerResultData AnalyzeTopDownResource(
            ServiceManager serviceManager,
            object analyzerConfiguration,
            ResourceData parentResource,
            ResourceData resource,
            ResourceAnalysisResultData resourceAnalysisResult
        );
    }
}
