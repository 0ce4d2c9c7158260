namespace welvanix.suite.core.data
{
    using welvanix.core.framework.attributes;
    using welvanix.technologies.core.data.configuration;

    /// <summary>
    /// Tool configuration parameter data class.
    /// </summary>
    [PocoClass]
    public sealed class ToolConfigurationParameterDefinitionData : ParameterDefinitionData
    {
        /// <summary>
        /// Gets or sets the is enabled license value path.
        /// </summary>
        /// <value>The is enabled license value path.</value>
        public string IsEnabledLicenseValuePath { get; set; }

        public string[] ToolIds { get; set; }
    }
}
