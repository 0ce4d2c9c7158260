/*
 * Pairs an integer resource Id with its long AclFlags value.
 */
using welvanix.technologies.core.data;

namespace welvanix.technologies.storages.mssql.data
{
    public sealed class InputResourceAclFlagsData
    {
        public int Id { get; set; }
        public long AclFlags { get; set; }
    }
}
