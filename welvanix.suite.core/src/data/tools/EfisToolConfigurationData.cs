namespace welvanix.suite.core.data.tools
{
    /// <summary>
    /// Defines a EFIS tool configuration data.
    /// </summary>
    public sealed class EfisToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string AccountPassword { get; set; }

        /// <summary>
        /// Gets or sets the export file name.
        /// </summary>
        public string JsonExportFileName { get; set; }
    }
}
