namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a RAPA tool configuration data.
    /// </summary>
    public sealed class RapaToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the direct accounts references to exclude (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string[] IgnoredDirectAccountAccountReferences { get; set; }
    }
}
