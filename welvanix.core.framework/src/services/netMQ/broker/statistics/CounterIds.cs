/*
 * Ids for statistic counter kinds, numbered 1 to 5, leaving zero unused.
 */
namespace welvanix.core.framework.services.netMQ.broker.statistics
{
	public static class CounterIds
	{
		#region attributes
		public const int Published = 1;
		public const int Delivered = 2;
		public const int Consumed = 3;
		public const int Notified = 4;
		public const int Processed = 5;
		#endregion
	}
}
