/*
 * Holds one resource still to be processed in a scan: site, parent, folder flag and depth, its Uri
 * and ScanUri with those of its parent, and the claim.
 */
using System;
namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputUnprocessedScanResourceData
    {
        public int SiteId { get; set; }
        public int ParentResourceId { get; set; }
        public bool IsFolder { get; set; }
        public int Depth { get; set; }

        public string Uri { get; set; }
        public string ScanUri { get; set; }
        public string ParentUri { get; set; }
        public string ParentScanUri { get; set; }
        public int SavedParentResourceId { get; set; }
        public string[] SkippedParentNames { get; set; }

        /// <summary>
        /// Holds ids as one string, unlike the string array used for SkippedParentNames.
        /// </summary>
        public string AnalyzerResultResourceIds { get; set; }

        public int ClaimId { get; set; }
    }
}
