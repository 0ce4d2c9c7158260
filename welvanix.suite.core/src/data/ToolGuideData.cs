namespace welvanix.suite.core.data
{
    /// <summary>
    /// Describes a tool in the suite reference document
    /// </summary>
    public sealed class ToolGuideData
    {
        /// <summary>
        /// Gets or sets the tool identifier.
        /// </summary>
        public string ToolId { get; set; }

        /// <summary>
        /// Gets or sets the technology identifier.
        /// </summary>
        public int TechnologyId { get; set; }

        /// <summary>
        /// Gets or sets the minimum cleanup percentage.
        /// </summary>
        public int MinCleanupPercentage { get; set; }

        /// <summary>
        /// Gets or sets the alternative tool identifiers.
        /// </summary>
        public string[] AlternativeToolIds { get; set; }

        /// <summary>
        /// Gets or sets the required tools.
        /// </summary>
        public RequiredToolGuideData[] RequiredTools { get; set; }

        /// <summary>
        /// Gets or sets the default configuration.
        /// </summary>
        public object DefaultConfiguration { get; set; }
    }
}
