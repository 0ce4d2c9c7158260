namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a DARS tool configuration data.
    /// </summary>
    public sealed class DarsToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the direct user account references to exclude (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string[] IgnoredDirectUserAccountReferences { get; set; }
    }
}
