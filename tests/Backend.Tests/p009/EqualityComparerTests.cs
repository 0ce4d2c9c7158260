/*
 * Checks two equality comparers through HashSet lookups, finding entries that differ from the
 * stored ones only in fields the comparers leave out.
 */
using System.Collections.Generic;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using Xunit;

namespace Backend.Tests.p009
{
    public class EqualityComparerTests
    {
        [Fact]
        public void EqualEntriesAreFoundInHashSets()
        {
            var account = new AccountReferenceData { Id = "S-1-5-21-1", Type = AccountReferenceTypes.SidType, ClaimId = 3 };
            var accounts = new HashSet<AccountReferenceData>(new[] { account }, new AccountReferenceEqualityComparer());
            // Found although the id differs in case and ClaimId differs, so the comparer ignores
            // case in Id and does not compare ClaimId.
            Assert.True(accounts.Contains(new AccountReferenceData { Id = "s-1-5-21-1", Type = AccountReferenceTypes.SidType, ClaimId = 0 }));

            var entry = new AccessControlListEntryData { AccountReference = account, AccessMask = "1179817", Rights = "ReadAndExecute", ExtendedProperties = new Dictionary<string, string> { { "a", "1" }, { "b", "2" } } };
            var entries = new HashSet<AccessControlListEntryData>(new[] { entry }, new AccessControlListEntryEqualityComparer());
            // Found although Rights differs and the extended properties were added in another
            // order, so the match rests on the access mask and on the properties as key/value
            // pairs, not on their order.
            Assert.True(entries.Contains(new AccessControlListEntryData { AccountReference = account, AccessMask = "1179817", Rights = "1179817", ExtendedProperties = new Dictionary<string, string> { { "b", "2" }, { "a", "1" } } }));
        }
    }
}
