namespace welvanix.suite.core.data
{
    using welvanix.core.framework.data.localization;

    /// <summary>
    /// Data for required tools
    /// </summary>
    public sealed class RequiredToolGuideData
    {
        /// <summary>
        /// Gets or sets the tool identifier.
        /// </summary>
        public string[] ToolIds { get; set; }

        /// <summary>
        /// Gets or sets the technology identifier.
        /// </summary>
        public int TechnologyId { get; set; }

        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        public LanguageStringData Error { get; set; }

        /// <summary>
        /// Gets or sets the warning.
        /// </summary>
        public LanguageStringData Warning { get; set; }

        /// <summary>
        /// Gets or sets the information.
        /// </summary>
        public LanguageStringData Info { get; set; }

        /// <summary>
        /// Gets or sets wether the same or a number of more targets should have finished cleaning.
        /// </summary>
        public bool SameClaim { get; set; } = true;
    }
}
