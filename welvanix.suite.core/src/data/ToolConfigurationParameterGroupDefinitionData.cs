using welvanix.core.framework.attributes;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.core.data
{
    /// <summary>
    /// Tool configuration parameter group definition data class.
    /// </summary>
    [PocoClass]
    public sealed class ToolConfigurationParameterGroupDefinitionData : ParameterGroupDefinitionData
    {
        /// <summary>
        /// Gets or sets assigned the tool IDs.
        /// </summary>
        /// <value>The tool IDs.</value>
        public string[] ToolIds { get; set; }
    }
}
