namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a BAKS tool configuration data.
    /// </summary>
    public sealed class BaksToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the default owner account reference (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string DefaultOwner { get; set; }

        /// <summary>
        /// Gets or sets the allowed owner account references (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string[] AllowedOwnerAccountReferences { get; set; }
    }
}
