/*
 * Holds one access control entry record, pairing an account reference with a right described by
 * hash, flags, mask, name, text and properties, with no validation.
 */
using System;
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccessControlListEntryData
    {
        public int Id { get; set; }
        public int AccountReferenceId { get; set; }
        /// <summary>
        /// Type is a byte, so only values 0 to 255 fit.
        /// </summary>
        public byte Type { get; set; }
        public int Purpose { get; set; }
        public short HierarchyFlags { get; set; }
        public bool IsInherited { get; set; }
        public byte[] RightHash { get; set; }
        public long RightFlags { get; set; }
        public long RightMask { get; set; }
        public string RightName { get; set; }
        public string RightText { get; set; }
        public string RightProperties { get; set; }
    }
}
