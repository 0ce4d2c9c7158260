/*
 * Adds items to a set and returns how many were new, skipping duplicates.
 */
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.framework.extensions
{
    public static class HashSetExtension
    {
        public static int AddRange<TItem>(this HashSet<TItem> hashSet, IEnumerable<TItem> items) => items.Count(hashSet.Add);
    }
}
