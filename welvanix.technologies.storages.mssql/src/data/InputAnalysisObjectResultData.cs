/*
 * Holds one analysis object result keyed by InputResultId, tying a scan, claim, technology and
 * system entry point to a parent resource, a resource and its Uri.
 */
using System;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAnalysisObjectResultData
    {
        public int InputResultId { get; set; }

        public int ScanId { get; set; }
        public int ClaimId { get; set; }
        public int TechnologyId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int ParentResourceId { get; set; }
        public int ResourceId { get; set; }

        public int InputResourceReferenceId { get; set; }
        public string Uri { get; set; }
    }
}
