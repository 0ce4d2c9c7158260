/*
 * Locates one resource by URI and by ids for its entry point, technology, claim, scan, resource,
 * parent resource and ACL.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using System;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public class ResourceReferenceData
    {
        public long ResourceReferenceId { get; set; }
        public string Uri { get; set; }
        public int SystemEntryPointId { get; set; }
        public int TechnologyId { get; set; }
        public int ClaimId { get; set; }
        public int ScanId { get; set; }
        public int ResourceId { get; set; }
        public int ParentResourceId { get; set; }
        public int AclId { get; set; }
    }
}
