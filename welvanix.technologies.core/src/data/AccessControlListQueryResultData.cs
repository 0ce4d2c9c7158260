/*
 * Pairs a child access control list with its parent's list, carrying both list ids, the parent's
 * id and the loaded list objects.
 */
using welvanix.core.framework.data.io;

namespace welvanix.technologies.core.data
{
    public sealed class AccessControlListQueryResultData
    {
        public int ChildAclId { get; set; }
        public int ParentAclId { get; set; }
        public int ParentId { get; set; }
        public AccessControlListData ChildAcl { get; set; }
        public AccessControlListData ParentAcl { get; set; }
    }
}
