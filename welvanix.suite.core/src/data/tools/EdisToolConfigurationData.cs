namespace welvanix.suite.core.data.tools
{
    /// <summary>
    /// Defines a EDIS tool configuration data.
    /// </summary>
    public sealed class EdisToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the ids of the file system resources entry points to analyze.
        /// </summary>
        public int[] ResourceEntryPointIds { get; set; }

        /// <summary>
        /// Gets or sets the domain name.
        /// </summary>
        public string DomainName { get; set; }

        /// <summary>
        /// Gets or sets the export file name.
        /// </summary>
        public string JsonExportFileName { get; set; }
    }
}
