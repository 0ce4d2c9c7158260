namespace welvanix.suite.core.data.tools
{
    /// <summary>
    /// Defines a Clean tool configuration data.
    /// </summary>
    public class CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the ids of the file system resources entry points to analyze.
        /// </summary>
        public int[] ResourceEntryPointIds { get; set; }

        /// <summary>
        /// Gets or sets the root folder of the extraction in the absolute uri format of the file system resources to analyze.
        /// If null use EntryPointIds parameter.
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the specified analysis project scan depth should be overwritten.
        /// </summary>
        public bool OverwriteScanDepth { get; set; }

        /// <summary>
        /// Gets or sets the file system analysis scan depth.
        /// </summary>
        public int FileSystemScanDepth { get; set; }

        /// <summary>
        /// Gets or sets the file system analysis storage depth.
        /// </summary>
        public int FileSystemStorageDepth { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to review the cleanup.
        /// </summary>
        public bool StartReview { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to start the cleanup modification.
        /// </summary>
        public bool StartModification { get; set; }

        /// <summary>
        /// Gets or sets the modification comment.
        /// </summary>
        public string ModificationComment { get; set; }

        /// <summary>
        /// Gets or sets the review system identifiers used to match analysis systems by id with the modification systems.
        /// When null, the modifications out of analysis systems are not permitted.
        /// When <see cref="StartReview" /> is false, it is not evaluated during the execution.
        /// </summary>
        public int[] ReviewSystemIds { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to save the modification details.
        /// </summary>
        public bool SaveModificationDetails { get; set; }
    }
}
