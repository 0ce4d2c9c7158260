/*
 * Status of one tenant: its worker's counters, the connected client count and a dictionary of
 * exchange statuses.
 */
namespace welvanix.core.framework.services.netMQ.broker.status
{
    using System.Collections.Generic;

    public sealed class TenantStatusData
    {
        public WorkerStatus                          WorkerStatus         { get; set; }
        public int                                   ConnectedClientCount { get; set; }
        public Dictionary<string, ExchangeStatusData> Exchanges            { get; } = new Dictionary<string, ExchangeStatusData>();
    }
}
