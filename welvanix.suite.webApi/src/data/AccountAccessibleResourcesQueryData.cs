/*
 * Request body for an account's accessible resources. It holds the Use flags, a changed-ACL
 * filter, root resources, a MaxLevel and paging fields, and Count defaults to int.MaxValue while
 * FirstIndex defaults to 0.
 */
using welvanix.core.framework.attributes;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;

namespace welvanix.suite.webApi.data
{
    [PocoClass]
    public sealed class AccountAccessibleResourcesQueryData
    {
        public AccountData Account { get; set; }

        public bool UseEveryone { get; set; }

        public bool UseAuthenticatedUsers { get; set; }

        public bool UseDomainUsers { get; set; }

        public bool OnlyChangedAclResources { get; set; }

        public ResourceData[] RootResources { get; set; }

        public int MaxLevel { get; set; }

        public int FirstIndex { get; set; }

        public int Count { get; set; } = int.MaxValue;
    }
}
