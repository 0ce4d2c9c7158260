using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for registering and reading analyzer informations.
    /// </summary>
    [ExpressionStandardVariable("services.information.Analyzer")]
    public interface IAnalyzerInformationRegistry : IFeature
    {
        /// <summary>
        /// Registers an analyzer information collection.
        /// </summary>
        /// <param name="analyzerId">The unique identifier of the analyzer.</param>
        /// <param name="analyzerInformation">The analyzer information.</param>
        void RegisterAnalyzer(string analyzerId, AnalyzerInformationData analyzerInformation);

        /// <summary>
        /// Gets an analyzer information instance.
        /// </summary>
        /// <param name="analyzerId">The unique identifier of the analyzer.</param>
        /// <returns>An analyzer information instance or null when those information are not found.</returns>
        AnalyzerInformationData GetAnalyzerInformation(string analyzerId);

        /// <summary>
        /// Gets a list of analyzer informations.
        /// </summary>
        /// <param name="analyzerIds">unique identifiers of analyzers.</param>
        /// <returns>Analyzer informations.</returns>
        AnalyzerInformationData[] GetAnalyzersInformation(string[] analyzerIds = null);

        /// <summary>
        /// Gets a list of analyzer configurations.
        /// </summary>
        /// <param name="analyzerIds">unique identifiers of analyzers.</param>
        /// <returns>Analyzer configurations.</returns>
        ResourceAnalyzerConfigurationData[] GetAnalyzerConfigurations(string[] analyzerIds = null);
    }
}
