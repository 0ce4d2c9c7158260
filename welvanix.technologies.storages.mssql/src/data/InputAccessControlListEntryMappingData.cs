/*
 * Maps AceId to AclId at position AceIndex; the class holds only these three settable integers.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccessControlListEntryMappingData
    {
        public int AclId { get; set; }
        public int AceId { get; set; }
        public int AceIndex { get; set; }
    }
}
