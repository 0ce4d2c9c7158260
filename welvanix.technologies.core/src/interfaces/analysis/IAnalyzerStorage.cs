using System.Collections.Generic;
using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for wrapping programmatic analyzer identifiers.
    /// </summary>
    public interface IAnalyzerStorage : IFeature
    {
        /// <summary>
        /// Gets the database identifier for an analyzer.
        /// </summary>
        /// <param name="analyzerId">The textual identifier of the analyzer.</param>
        /// <returns>A unique identifier.</returns>
        int GetAnalyzerId(string analyzerId);

        /// <summary>
        /// Gets a dictionary of database identifiers for analyzers.
        /// </summary>
        /// <param name="analyzerIds">An array of analyzers to find the code for.</param>
        /// <returns>A dictionary of database identifiers for analyzers. The dictionary keys are the analyzer textual identifiers.</returns>
        Dictionary<string, int> GetAnalyzerIds(string[] analyzerIds = null);
    }
}
