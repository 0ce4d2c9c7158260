/*
 * Holds query result items of type TResult together with a total query item count.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.query
{
	[PocoClass]
	public sealed class QueryResultData<TResult>
	{
		public int TotalQueryItemCount { get; set; }

		public TResult[] Items { get; set; }
	}
}
