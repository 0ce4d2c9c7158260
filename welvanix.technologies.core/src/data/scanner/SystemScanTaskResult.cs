/*
 * Output of a system scan task: scan and analysis ids, a resource id offset, an execution state as
 * an int, error, warning and object totals, whether the scan was created, and the scan time.
 */
using System;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class SystemScanTaskResult
    {
        public int ScanId { get; set; }
        public int AnalysisId { get; set; }
        public int ResourceIdOffset { get; set; }
        public int TaskResultExecutionState { get; set; }
        public int TotalErrorCount { get; set; }
        public int TotalWarningCount { get; set; }
        public int TotalScanObjectCount { get; set; }
        public bool IsCreated { get; set; }
        public DateTime ScanTime { get; set; }
    }
}
