/*
 * Carries one scanned resource: its URI, names and ids, its place in the tree, its ACL and ACL
 * flags, properties, errors and warnings, flags for its kinds of children, and its read time.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class ResourceData
    {
        public string Uri { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int ResourceId { get; set; }
        public int ParentResourceId { get; set; }
        public long ResourceReferenceId { get; set; }
        public int TechnologyId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int ClaimId { get; set; }
        public int ScanId { get; set; }
        public int AclId { get; set; }
        /// <summary>
        /// Holds ObjectTypes bits. IsTypeOf is true when every bit of the given type is set, so
        /// File (0x40000001) passes a test for the container bit 0x40000000 but fails a test for
        /// FileSystemDirectory (0x40000020).
        /// </summary>
        public int ObjectType { get; set; }
        public int Depth { get; set; }
        public long AclFlags { get; set; }
        public long ChildrenAclFlags { get; set; }
        public AccessControlListData Acl { get; set; }
        public PropertyData[] Properties { get; set; }
        public MessageData[] Errors { get; set; }
        public MessageData[] Warnings { get; set; }
        public bool HasChildren { get; set; }
        public bool HasContainerChildren { get; set; }
        public bool HasDocumentChildren { get; set; }
        public long LeftBower { get; set; }
        public long RightBower { get; set; }
        public DateTime ReadTime { get; set; }
        public string[] SkippedParentNames { get; set; }
    }
}
