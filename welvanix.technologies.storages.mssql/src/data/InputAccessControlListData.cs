/*
 * Holds one access control list record as plain settable properties with no logic; the Hash byte
 * array and Properties string are stored exactly as assigned.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputAccessControlListData
    {
        public int Id { get; set; }
        public byte[] Hash { get; set; }
        public int TechnologyId { get; set; }
        public int OwnerAccountReferenceId { get; set; }
        public bool IsProtected { get; set; }
        public string Properties { get; set; }
    }
}
