// Stand-in for SQL Server: filtering, ordering and paging of the in-memory storages (in place of WHERE, ORDER BY and
// OFFSET/FETCH of the MS-SQL storages).
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.query;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services
{
    /// <summary>Applies a storage query through the project's in-memory query processors.</summary>
    public static class InMemoryQuery
    {
        /// <summary>No query matches everything.</summary>
        public static bool Matches(QueryProcessor processor, QueryData query) => query == null || ((InMemoryQueryResult)processor.ProcessQuery(query)).Result;

        /// <summary>Ascending unless the sorting asks for direction 1 (descending).</summary>
        public static IEnumerable<T> Sort<T, TKey>(IEnumerable<T> items, Func<T, TKey> key, SortQueryResultData sorting) =>
            sorting?.Direction == 1 ? items.OrderByDescending(key) : items.OrderBy(key);

        public static T[] Page<T>(IEnumerable<T> items, QueryResultPagingData paging) =>
            items.Skip(paging?.StartIndex ?? 0).Take(Math.Max(paging?.Count ?? int.MaxValue, 1)).ToArray();
    }
}
