using System;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.technologies.core.services.analysis
{
    /// <summary>
    /// Abstract base class for a top-down resource tree analyzer.
    /// </summary>
    /// <typeparam name="TAnalyzerConfigurationData">The type of the analyzer configuration data.</typeparam>
    public abstract class TopDownResourceTreeAnalyzer<TAnalyzerConfigurationData> : AnalyzerService, ITopDownResourceTreeAnalyzer
    {
        /// <summary>
        /// Analyzes a top-down resource.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration data.</param>
        /// <param name="parentResource">The parent resource.</param>
        /// <param name="resource">The resource to analyze.</param>
        /// <param name="resourceAnalysisResult">The analyzer result.</param>
        /// <returns>The analysis result.</returns>
        protected abstract AnalyzerResultData AnalyzeTopDownResource(ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration, ResourceData parentResource, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult);

        /// <summary>
        /// Checks if the analyzer is applicable to the given resource.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration data.</param>
        /// <param name="resource">The resource to check.</param>
        /// <returns><c>true</c> if the analyzer is applicable; otherwise, <c>false</c>.</returns>
        protected abstract bool IsApplicable(ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration, ResourceData resource);

        /// <summary>
        /// Gets the minimum folder level.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration data.</param>
        /// <returns>The minimum folder level.</returns>
        protected abstract int GetMinFolderLevel(ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration);

        /// <summary>
        /// Gets the maximum folder level.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration data.</param>
        /// <returns>The maximum folder level.</returns>
        protected abstract int GetMaxFolderLevel(ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration);

        /// <summary>
        /// Returns only the hints of a share.
        /// </summary>
        /// <param name="resource">The resource data.</param>
        /// <returns>A boolean value indicating whether to return only the hints.</returns>
        protected bool ReturnOnlyHints(ResourceData resource)
        {
            // Only a share root whose ACL is not protected returns hints alone. A protected share,
            // or any folder below the share root, is analyzed in full. A null Acl throws here.
            return IsShare(resource.Uri) && !resource.Acl.IsProtected;
        }

        /// <summary>
        /// Analyzes a top-down resource.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="parentResource">The parent resource.</param>
        /// <param name="resource">The resource to analyze.</param>
        /// <param name="resourceAnalysisResult">The analyzer result.</param>
        /// <returns>The analysis result.</returns>
        public AnalyzerResultData AnalyzeTopDownResource(ServiceManager serviceManager, object analyzerConfiguration, ResourceData parentResource, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult)
        {
            // The serializer is looked up twice, once to serialize and once to deserialize.
            // Passing true to GetFeature is expected to demand the feature, so a missing
            // serializer fails here rather than yielding null. Every call builds a new typed
            // configuration, including calls made once per resource.
            return AnalyzeTopDownResource(serviceManager, serviceManager.GetFeature<IObjectSerializer>(true).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<IObjectSerializer>(true).Serialize(analyzerConfiguration)), parentResource, resource, resourceAnalysisResult);
        }

        /// <summary>
        /// Checks if the analyzer is applicable to a given context.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="resource">The resource to check.</param>
        /// <returns><c>true</c> if the analyzer is applicable; otherwise, <c>false</c>.</returns>
        public bool IsApplicable(ServiceManager serviceManager, object analyzerConfiguration, ResourceData resource)
        {
            // This uses the same round-trip conversion as AnalyzeTopDownResource, so the
            // applicability check and the analysis read identical configuration values.
            return IsApplicable(serviceManager, serviceManager.GetFeature<IObjectSerializer>(true).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<IObjectSerializer>(true).Serialize(analyzerConfiguration)), resource);
        }

        /// <summary>
        /// Gets the minimum folder level.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <returns>The minimum folder level.</returns>
        public int GetMinFolderLevel(ServiceManager serviceManager, object analyzerConfiguration)
        {
            // The typed configuration is rebuilt for every call. Implementations cannot keep state
            // on the instance they receive between calls.
            return GetMinFolderLevel(serviceManager, serviceManager.GetFeature<IObjectSerializer>(true).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<IObjectSerializer>(true).Serialize(analyzerConfiguration)));
        }

        /// <summary>
        /// Gets the maximum folder level.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <returns>The maximum folder level.</returns>
        public int GetMaxFolderLevel(ServiceManager serviceManager, object analyzerConfiguration)
        {
            // This converts the configuration the same way as GetMinFolderLevel. The shown code
            // does not compare the minimum and maximum levels.
            return GetMaxFolderLevel(serviceManager, serviceManager.GetFeature<IObjectSerializer>(true).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<IObjectSerializer>(true).Serialize(analyzerConfiguration)));
        }

        /// <summary>
        /// Determines whether the given URI is a share.
        /// </summary>
        /// <param name="uri">The URI to check.</param>
        /// <returns>True if the URI is a share, false otherwise.</returns>
        protected bool IsShare(string uri)
        {
            // A share is exactly two non-empty backslash-separated segments with no colon. For
            // example, "\\srv\data" splits into ["srv","data"] and counts as a share.
            // "\\srv\data\x" has three segments and does not. "C:\data" is excluded by its colon.
            // Repeated backslashes are ignored because empty entries are removed.
            return uri.Split(new[] { "\\" }, StringSplitOptions.RemoveEmptyEntries).Length == 2 && !(uri.Contains(":"));
        }
    }
}
