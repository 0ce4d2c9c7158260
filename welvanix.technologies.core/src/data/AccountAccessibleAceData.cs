/*
 * Links one access control entry to an account by id and name, tagged with the IsDirect and
 * IsCommon flags.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.io;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccountAccessibleAceData
    {
        public int AccountId { get; set; }
        public string AccountName { get; set; }
        public bool IsDirect { get; set; }
        public bool IsCommon { get; set; }
        public AccessControlListEntryData Ace { get; set; }
    }
}
