/*
 * Condenses an access control list by grouping its entries per account and merging entries within
 * each group through caller-supplied callbacks. Entries are grouped with
 * AccountReferenceEqualityComparer, so which accounts count as the same depends on that comparer.
 * Within a group, canMerge decides whether two entries can be combined, and merge folds the second
 * entry into the first. Only allow and deny entries are copied into the result, with all allow
 * entries placed ahead of all deny entries. A null list yields null, and null Aces are treated as
 * empty.
 */
using welvanix.core.framework.constants.io;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.extensions
{
    public static class AccessControlListExtension
    {
        /// <summary>
        /// A single shared comparer instance is used as the grouping key comparer for every call.
        /// </summary>
        private readonly static AccountReferenceEqualityComparer AccountReferenceEqualityComparer = new AccountReferenceEqualityComparer();

        public static AccessControlListData? Condense(this AccessControlListData? acl, Func<AccessControlListEntryData, AccessControlListEntryData, bool> canMerge, Action<AccessControlListEntryData, AccessControlListEntryData> merge)
        {
            if (acl == null) return null;
            var accountReferenceAces = new Dictionary<AccountReferenceData, List<AccessControlListEntryData>>(AccountReferenceEqualityComparer);
            foreach (var ace in acl.Aces ?? new AccessControlListEntryData[0])
            {
                if (!accountReferenceAces.TryGetValue(ace.AccountReference, out var aces))
                {
                    aces = new List<AccessControlListEntryData>();
                    accountReferenceAces[ace.AccountReference] = aces;
                }
                aces.Add(ace);
            }
            foreach (var aces in accountReferenceAces.Values)
            {
                // The merged entry stays at index i and absorbs entry j. For example, with [a, b,
                // c] and canMerge(a, b) true, b is removed and j steps back, so c, now at index 1,
                // is still tested against a.
                for (int i = 0; i < aces.Count - 1; i++)
                {
                    for (int j = i + 1; j < aces.Count; j++)
                    {
                        if (canMerge(aces[i], aces[j]))
                        {
                            merge(aces[i], aces[j]);
                            aces.RemoveAt(j);
                            j--;
                        }
                    }
                }
            }
            var condensedAces = new List<AccessControlListEntryData>();
            foreach (var aces in accountReferenceAces.Values) condensedAces.AddRange(aces.Where(ace => ace.AccessType == AccessControlListEntryTypes.AllowType)); // Ensure all allow entries are first (order is important in windows)
            foreach (var aces in accountReferenceAces.Values) condensedAces.AddRange(aces.Where(ace => ace.AccessType == AccessControlListEntryTypes.DenyType));  // followed by deny entries
            // A new list object is returned. Its entries are the same instances that merge may
            // have changed.
            return new AccessControlListData { TechnologyId = acl.TechnologyId, OwnerAccountReference = acl.OwnerAccountReference, IsProtected = acl.IsProtected, ExtendedProperties = acl.ExtendedProperties, Aces = condensedAces.ToArray() };
        }
    }
}
