/*
 * Tracks one resource during a scan: its URI and scan URI with those of its parent, its own,
 * parent and saved parent resource ids, claim, site, depth and folder flag, the parent's
 * ResourceData, an untyped native object, and resource ids keyed by string per analyzer result.
 */
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class ScanResourceData
    {
        public long Id { get; set; }
        public string Uri { get; set; }
        public string ScanUri { get; set; }
        public string ParentUri { get; set; }
        public string ParentScanUri { get; set; }
        public int ResourceId { get; set; }
        public int ParentResourceId { get; set; }
        public int SavedParentResourceId { get; set; }
        public int ClaimId { get; set; }
        public int SiteId { get; set; }
        public int Depth { get; set; }
        public bool IsFolder { get; set; }
        public ResourceData ParentResource { get; set; }
        public object NativeObject { get; set; }
        public string[] SkippedParentNames { get; set; }
        public Dictionary<string, int> AnalyzerResultResourceIds { get; set; }
    }
}
