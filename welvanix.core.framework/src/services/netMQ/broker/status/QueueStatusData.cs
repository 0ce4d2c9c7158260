/*
 * Snapshot of one queue: its name and instance id, routing key, current queued and processing
 * message counts, running totals, and subscriber counts with the client names of processing and
 * waiting subscribers.
 */
namespace welvanix.core.framework.services.netMQ.broker.status
{
    using System;

    public sealed class QueueStatusData
    {
        public string   Name                            { get; set; }
        public Guid     InstanceId                      { get; set; }
        public string   RoutingKey                      { get; set; }
        public int      QueuedMessageCount              { get; set; }
        public int      ProcessingMessageCount          { get; set; }
        public long     TotalQueuedMessageCount         { get; set; }
        public long     TotalProcessedMessageCount      { get; set; }
        public int      TotalSubscriberCount            { get; set; }
        public int      ProcessingSubscriberCount       { get; set; }
        public string[] ProcessingSubscriberClientNames { get; set; }
        public int      WaitingSubscriberCount          { get; set; }
        public string[] WaitingSubscriberClientNames    { get; set; }
    }
}
