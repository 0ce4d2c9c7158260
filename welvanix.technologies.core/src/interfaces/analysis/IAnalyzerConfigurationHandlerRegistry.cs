using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for registering analyzer configuration processors.
    /// </summary>
    public interface IAnalyzerConfigurationHandlerRegistry : IFeature
    {
        /// <summary>
        /// Registers an analyzer configuration processor.
        /// </summary>
        /// <param name="handlerId">The unique identifier of the handler.</param>
        /// <param name="analyzerConfigurationHandler">The analyzer configuration handler.</param>
        void RegisterAnalyzerConfigurationHandler(string handlerId, IAnalyzerConfigurationHandler analyzerConfigurationHandler);

        /// <summary>
        /// Gets an analyzer configuration handler.
        /// </summary>
        /// <param name="handlerId">The unique identifier of the analyzer configuration handler.</param>
        /// <returns>An analyzer configuration handler or null when not found.</returns>
        IAnalyzerConfigurationHandler GetAnalyzerConfigurationHandler(string handlerId);
    }
}
