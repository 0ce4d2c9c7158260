/*
 * Input of a system scan task: the relative entry points to scan, the scan it refers to, mode,
 * user and pipeline ids, analyzer settings, file system scan and storage depths, and a flag to
 * overwrite the scan depth.
 */
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class SystemScanTaskParameter
    {
        public RelativeSystemEntryPointData[] RelativeSystemEntryPoints { get; set; }
        public int OriginalScanId { get; set; }
        public int ScanMode { get; set; }
        public int UserId { get; set; }
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public bool OverwriteFileSystemScanDepth { get; set; }
        public int FileSystemScanDepth { get; set; }
        public int FileSystemStorageDepth { get; set; }
        public Dictionary<string, object> AnalyzerConfiguration { get; set; }
    }
}
