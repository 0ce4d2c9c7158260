namespace welvanix.suite.core.data
{
    using welvanix.core.framework.attributes;

    /// <summary>
    /// Tool progress information class.
    /// </summary>
    [PocoClass]
    public sealed class ToolProgressData
    {
        /// <summary>
        /// Gets or sets the tool identifier.
        /// </summary>
        /// <value>The tool identifier.</value>
        public string ToolId { get; set; }

        /// <summary>
        /// Gets or sets the progress in percent.
        /// </summary>
        /// <value>The percent.</value>
        public int Percent { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the job is finished.
        /// </summary>
        /// <value><c>true</c> if finished; otherwise, <c>false</c>.</value>
        public bool Finished { get; set; }
    }
}
