using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents an analyzer configuration handler.
    /// </summary>
    public interface IAnalyzerConfigurationHandler
    {
        /// <summary>
        /// Prepares the specified analyzer configuration for usage.
        /// </summary>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <returns>A new analyzer configuration instance to use or the specified one without changes.</returns>
        object PrepareAnalyzerConfiguration(object analyzerConfiguration);
    }
}
