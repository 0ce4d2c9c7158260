using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for registering analyzers.
    /// </summary>
    public interface IAnalyzerRegistry : IFeature
    {
        /// <summary>
        /// Registers an analyzer.
        /// </summary>
        /// <param name="analyzerId">The unique identifier of the analyzer.</param>
        /// <param name="analyzer">The analyzer.</param>
        void RegisterAnalyzer(string analyzerId, IAnalyzer analyzer);

        /// <summary>
        /// Gets analyzers by their unique identifiers.
        /// </summary>
        /// <typeparam name="TAnalyzer">The type of the core analyzer.</typeparam>
        /// <param name="analyzerIds">An array of analyzers to find the code for.</param>
        /// <returns>An array of resource analyzers in the specified order.</returns>
        TAnalyzer[] GetAnalyzers<TAnalyzer>(string[] analyzerIds) where TAnalyzer : IAnalyzer;
    }
}
