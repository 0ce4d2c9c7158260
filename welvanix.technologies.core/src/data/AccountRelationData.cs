/*
 * Relates an account to another account id. AccountData filters these by IsDirect and by
 * IndirectCount greater than zero to derive its id lists.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccountRelationData
    {
        public int RelatedAccountId { get; set; }
        public bool IsDirect { get; set; }
        public int IndirectCount { get; set; }
        public int Level { get; set; }
    }
}
