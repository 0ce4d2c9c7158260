/*
 * Holds one resource record: long Id and ParentId, technology, entry point and claim, its Uri with
 * UriHash, descriptive fields, ACL id and flags, Depth, keyword and classification ids, and Size.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputResourceData
    {
        public long Id { get; set; }
        public long ParentId { get; set; }
        public int TechnologyId { get; set; }
        public int SystemEntryPointId { get; set; }
        public int ClaimId { get; set; }
        public string Uri { get; set; }
        public byte[] UriHash { get; set; }
        /// <summary>
        /// SkippedParentNames is an array, so one resource can carry several names; it stays null
        /// unless assigned.
        /// </summary>
        public string[] SkippedParentNames { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }
        public int Type { get; set; }
        public int AclId { get; set; }
        public long AclFlags { get; set; }
        public int Depth { get; set; }
        public int KeywordsId { get; set; }
        public int ClassificationId { get; set; }

        public long Size { get; set; }
    }
}
