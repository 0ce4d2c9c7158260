namespace welvanix.suite.core.data
{
    /// <summary>
    /// This class defines the POCO type used to identify the result of a tool configuration validation.
    /// </summary>
    [welvanix.core.framework.attributes.PocoClass]
    public sealed class ToolConfigurationValidationResultData
    {
        /// <summary>
        /// Gets or sets a flag indicating whether the <see cref="ParameterValidationsResults" /> have any error.
        /// </summary>
        public bool HasErrors { get; set; }

        /// <summary>
        /// Gets or sets the parameter validations results.
        /// </summary>
        public ToolConfigurationParameterValidationResultData[] ParameterValidationsResults { get; set; }
    }
}
