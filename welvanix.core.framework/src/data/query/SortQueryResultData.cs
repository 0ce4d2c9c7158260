/*
 * Names the field to sort by and gives an integer sort direction.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.query
{
	[PocoClass]
	public sealed class SortQueryResultData
	{
		public string Name { get; set; }

		public int Direction { get; set; }
	}
}
