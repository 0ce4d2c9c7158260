/*
 * Status of one exchange, split into queues bound without keys and queues bound under keys.
 */
namespace welvanix.core.framework.services.netMQ.broker.status
{
    using System.Collections.Generic;

    public sealed class ExchangeStatusData
    {
        public List<QueueStatusData> UnroutedQueues { get; } = new List<QueueStatusData>();
        public List<QueueStatusData> RoutedQueues   { get; } = new List<QueueStatusData>();
    }
}
