/*
 * Holds one account as read by a scan: identity, names, type, flags, read and deletion times,
 * properties, references and relations in both directions. The four id arrays are not stored; they
 * are derived from the two relation arrays each time they are read.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class AccountData
    {
        public int Id { get; set; }
        public long HistoryId { get; set; }
        public int TechnologyId { get; set; }
        public int ClaimId { get; set; }
        public string Name { get; set; }
        public LanguageStringData WellKnownName { get; set; }
        public int ScanId { get; set; }
        public int ResourceId { get; set; }
        public long ResourceReferenceId { get; set; }
        public int Type { get; set; }
        public bool IsActive { get; set; }
        public int Flags { get; set; }
        public DateTime ReadTime { get; set; }
        /// <summary>
        /// Defaults to DateTime.MaxValue, which is a different value from AccountNotDeletedTime
        /// below, so a comparison must use the same value the writer stored.
        /// </summary>
        public DateTime WhenDeleted { get; set; } = DateTime.MaxValue;
        /// <summary>
        /// The collection defaults are shared empty arrays from Array.Empty, so they are never null
        /// unless a caller assigns null.
        /// </summary>
        public PropertyData[] Properties { get; set; } = Array.Empty<PropertyData>();
        public AccountReferenceData[] AccountReferences { get; set; } = Array.Empty<AccountReferenceData>();
        public AccountRelationData[] MemberRelations { get; set; } = Array.Empty<AccountRelationData>();
        public AccountRelationData[] MemberOfRelations { get; set; } = Array.Empty<AccountRelationData>();
        /// <summary>
        /// Each derived array is rebuilt with LINQ on every access. A relation with IsDirect true
        /// and IndirectCount 2 appears in both the direct and indirect lists. If MemberRelations is
        /// assigned null, reading these throws ArgumentNullException.
        /// </summary>
        public int[] DirectMemberIds => MemberRelations.Where(r => r.IsDirect).Select(r => r.RelatedAccountId).ToArray();
        public int[] IndirectMemberIds => MemberRelations.Where(r => r.IndirectCount > 0).Select(r => r.RelatedAccountId).ToArray();
        /// <summary>
        /// Applies the same two filters to MemberOfRelations, giving the related account ids on the
        /// other side of the relation.
        /// </summary>
        public int[] DirectGroupIds => MemberOfRelations.Where(r => r.IsDirect).Select(r => r.RelatedAccountId).ToArray();
        public int[] IndirectGroupIds => MemberOfRelations.Where(r => r.IndirectCount > 0).Select(r => r.RelatedAccountId).ToArray();

        /// <summary>
        /// A fixed far-future UTC time, exposed as a shared marker for accounts that are not
        /// deleted.
        /// </summary>
        public static readonly DateTime AccountNotDeletedTime = new DateTime(7000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
