namespace welvanix.suite.core.data
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.data.tasks;
    using welvanix.technologies.core.data.modification;
    using welvanix.technologies.report.data;

    /// <summary>
    /// Pipeline data.
    /// </summary>
    [PocoClass]
    public sealed class PipelineConfigurationData
    {
        /// <summary>
        /// Gets or sets the resource scan analysis configuration.
        /// </summary>
        /// <value>The resource scan analysis configuration.</value>
        public object ResourceScanAnalysisConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the modification configuration.
        /// </summary>
        /// <value>The modification configuration.</value>
        public ModificationInformationData ModificationConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the report configuration.
        /// </summary>
        /// <value>The report configuration.</value>
        public ReportTaskConfigurationData ReportConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the tool report configuration.
        /// </summary>
        /// <value>The tool information report configuration.</value>
        public TaskPipelineConfigurationData ToolReportConfiguration { get; set; }
    }
}
