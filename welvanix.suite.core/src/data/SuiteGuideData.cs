namespace welvanix.suite.core.data
{
    /// <summary>
    /// Describes the suite reference document
    /// </summary>
    public sealed class SuiteGuideData
    {
        /// <summary>
        /// Gets or sets the tool IDs list, that describe the tool order from the start to the end
        /// </summary>
        public string[] ToolSequence { get; set; }

        /// <summary>
        /// Gets or sets the information for all tools used in the sutie
        /// </summary>
        public ToolGuideData[] ToolGuides { get; set; }
    }
}
