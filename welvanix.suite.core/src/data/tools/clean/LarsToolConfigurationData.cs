namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a LARS tool configuration data.
    /// </summary>
    public sealed class LarsToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the maximum admin folder level.
        /// </summary>
        public int MaxAdminFolderLevel { get; set; }
    }
}
