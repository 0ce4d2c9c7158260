using System;

namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines an ARCA tool configuration data.
    /// </summary>
    public sealed class ArcaToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the account analyzer ids.
        /// </summary>
        public int[] AccountResourceAnalyzerIds { get; set; } = Array.Empty<int>();

        /// <summary>
        /// Gets or sets the custom parameters for an analyzer, from the DevTools.
        /// </summary>
        public object AnalyzerConfigurations { get; set; }
    }
}
