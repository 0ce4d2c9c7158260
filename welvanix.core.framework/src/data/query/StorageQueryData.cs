/*
 * Bundles a query tree with sorting and paging settings for a storage query.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.query
{
	[PocoClass]
	public sealed class StorageQueryData
	{
		public QueryData Query { get; set; }

		public SortQueryResultData Sorting { get; set; }

		public QueryResultPagingData Paging { get; set; }
	}

}
