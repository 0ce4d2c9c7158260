/*
 * Lists, for one member account, each path of account ids through which it is related.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccountRelationPathsData
    {
        public int MemberAccountId { get; set; }
        public int[][] RelationAccountIdPaths { get; set; }
    }
}
