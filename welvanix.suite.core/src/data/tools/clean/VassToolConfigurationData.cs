namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a VASS tool configuration data.
    /// </summary>
    public sealed class VassToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the admin folder level.
        /// </summary>
        public int MaxAdminFolderLevel { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to find only folders with 100% identical sub structure.
        /// </summary>
        public bool FindOnly100PercentIdentical { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to find folders that have been moved.
        /// </summary>
        public bool FindMovedFolder { get; set; }
    }
}
