using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents resource analyzers.
    /// </summary>
    public interface IResourceAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Gets the execution order of the analyzer for resource analysis.
        /// </summary>
        int AnalyzerOrder { get; }

        /// <summary>
        /// If this method returns an analyzer configuration object, the main analysis service performs scanner credential check by calling <see cref="welvanix.core.framework.interfaces.networking.ICrossDomainAccessManager"/> methods.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="analyzerConfiguration">A configuration instance stored under the result of <see cref="IAnalyzer.AnalyzerId"/>.</param>
        /// <returns>Returns a new analyzer configuration instance when defined credentials are required or null when not required.</returns>
        object GetResourceAnalyzerConfiguration(
            welvanix.technologies.core.data.analyzer.SystemAnalysisTaskParameter parameter,
            System.Collections.Generic.Dictionary<string, object> analyzerConfiguration
        );

        /// <summary>
        /// This method is called before starting the analysis.
        /// </summary>
        /// <param name="parameter">The parameter of the current analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <returns>An analysis context instance that is used during the current analysis.</returns>
        object InitializeResourceAnalysis(
            SystemAnalysisTaskParameter parameter,
            object analyzerConfiguration
        );

        /// <summary>
        /// This method is required to determine whether the service must collect parent resource of executed resource.
        /// </summary>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="analysisContext">An analysis context instance for the current analysis process.</param>
        /// <returns>
        /// Returns <see langword="true"/> when parent resource is required; otherwise <see langword="false"/>.
        /// </returns>
        bool IsParentResourceRequired(
            object analyzerConfiguration,
            object analysisContext
        );

        /// <summary>
        /// This method returns queries for resource analysis.
        /// </summary>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current resource analysis process.</param>
        /// <param name="analysisContext">An analysis context instance for the current resource analysis process.</param>
        /// <returns>Queries for resource analysis.</returns>
        QueryData GetResourceQuery(
            object analyzerConfiguration,
            object analysisContext);

        /// <summary>
        /// Gets a localized string describing the current analyzer action on a resource.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerResourceCount">The number of collected resources by the analyzer.</param>
        /// <param name="analyzerResultCount">The number of produced analysis results by the analyzer.</param>
        /// <returns>A localized analyzer status.</returns>
        LanguageStringData GetStatus(
            ServiceManager serviceManager,
            int analyzerResourceCount, 
            int analyzerResultCount);

        /// <summary>
        /// Performs a resource analysis.
        /// </summary>
        /// <param name="result">The result instance of the whole analysis process.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="analysisContext">An analysis context instance for the current analysis process.</param>
        /// <param name="parentResource">A resource instance representing the parent object of the one to over check.</param>
        /// <param name="resource">The resource instance to analyze.</param>
        /// <returns>An array of analysis results or null when the analyzer needs no specific results.</returns>
        ResourceAnalysisResultData[] AnalyzeResource(
            SystemAnalysisTaskResult result,
            object analyzerConfiguration, 
            object analysisContext,
            ResourceData parentResource,
            ResourceData resource);

        /// <summary>
        /// Handles the cases where an analyzed object belongs to a read-only site (probably on a removable drive letter).
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analysisContext">The currently used analysis context object.</param>
        /// <param name="analyzerResult">An analysis result instance created by another analyzer.</param>
        /// <param name="resource">The resource the analysis result belongs to.</param>
        void HandleReadOnlyObject(
            object analyzerConfiguration,
            object analysisContext,
            AnalyzerResultData analyzerResult,
            ResourceData resource
        );

        /// <summary>
        /// This method is called after the complete analysis.
        /// </summary>
        /// <param name="analyzerConfiguration">The currently used analyzer configuration object.</param>
        /// <param name="analysisContext">The currently used analysis context object.</param>
        void FinishResourceAnalysis(
            object analyzerConfiguration,
            object analysisContext
        );
    }
}
