/*
 * Selects a range of results by start index and item count.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.query
{
	[PocoClass]
	public sealed class QueryResultPagingData
	{
		public int StartIndex { get; set; }

		public int Count { get; set; }
	}
}
