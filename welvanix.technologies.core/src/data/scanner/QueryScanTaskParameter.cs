/*
 * Carries the inputs of one query scan task: pipeline and task ids, the system entry point, the
 * scan id, and a search root path with a filter.
 */
using welvanix.technologies.core.data.configuration;
using System;

namespace welvanix.technologies.core.data.scanner
{
    public class QueryScanTaskParameter
    {
        public Guid PipelineId { get; set; }
        public string PipelineTaskId { get; set; }
        public SystemEntryPointData EntryPoint { get; set; }
        public int ScanId { get; set; }
        public string SearchRootPath { get; set; }
        public string SearchFilter { get; set; }
    }
}
