using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// This interface represents an object tree analyzer.
    /// </summary>
    public interface IObjectTreeAnalyzer : IAnalyzer
    {
        /// <summary>
        /// Determines whether the analyzer is applicable to the specified resource.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <param name="resource">A resource instance to check.</param>
        /// <returns><see langword="true"/> when analyzer is applicable to the resource; otherwise <see langword="false"/>.</returns>
        bool IsApplicable(ServiceManager serviceManager, object analyzerConfiguration, ResourceData resource);

        /// <summary>
        /// Gets the global minimum level the analyzer is applicable on the specified resource.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <returns>The minimum level the analyzer may run on.</returns>
        int GetMinFolderLevel(ServiceManager serviceManager, object analyzerConfiguration);

        /// <summary>
        /// Gets the global maximum level the analyzer is applicable on the specified resource.
        /// </summary>
        /// <param name="serviceManager">Service manager.</param>
        /// <param name="analyzerConfiguration">An analyzer configuration instance for the current analysis process.</param>
        /// <returns>The maximum level the analyzer may run on.</returns>
        int GetMaxFolderLevel(ServiceManager serviceManager, object analyzerConfiguration);
     }
}
