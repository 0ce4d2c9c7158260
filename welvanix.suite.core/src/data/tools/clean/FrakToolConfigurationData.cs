using System;

namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a FRAK tool configuration data.
    /// </summary>
    public sealed class FrakToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the resource analyzer ids.
        /// </summary>
        public int[] ResourceResourceAnalyzerIds { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Gets or sets the custom parameters for an analyzer, from the DevTools.
        /// </summary>
        public object AnalyzerConfigurations { get; set; }
    }
}
