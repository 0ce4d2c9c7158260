/*
 * Input of one resource scan task: the entry point to scan, the scan id, an offset for resource
 * ids, a time limit in seconds, pipeline ids and analyzer settings by name.
 */
using System;
using System.Collections.Generic;
using welvanix.technologies.core.data.configuration;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class ResourceScanTaskParameter
    {
        public SystemEntryPointData EntryPoint { get; set; }
        public int ScanId { get; set; }
        public int ResourceIdOffset { get; set; }
        public int MaxTaskExecutionSeconds { get; set; }
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public Dictionary<string, object> AnalyzerConfiguration { get; set; }
    }
}
