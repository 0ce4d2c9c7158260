/*
 * Describes one resource found in a scan, with its ids, technology, type, name, URI and ACL flags,
 * together with the account entries attached to it.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccountAccessibleResourceData
    {
        public int ResourceScanId { get; set; }
        public int ResourceId { get; set; }
        public int ResourceTechnologyId { get; set; }
        public int ResourceType { get; set; }
        public string ResourceName { get; set; }
        public string ResourceUri { get; set; }
        public long ResourceAclFlags { get; set; }
        /// <summary>
        /// Has no default, so this stays null until assigned.
        /// </summary>
        public AccountAccessibleAceData[] AccountAces { get; set; }
    }
}
