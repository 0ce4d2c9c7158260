namespace welvanix.suite.core.data.tools
{
    /// <summary>
    /// Defines an manage tool configuration data.
    /// </summary>
    public class ManageToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the deleted files modification comment.
        /// </summary>
        public string ModificationComment { get; set; }
    }
}
