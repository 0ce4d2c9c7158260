/*
 * Snapshot of Worker counters, filled by Worker.GetStatus using atomic reads.
 */
namespace welvanix.core.framework.services.netMQ.broker.status
{
    public sealed class WorkerStatus
    {
        public long AddedItemCount    { get; set; }
        public long ExecutedItemCount { get; set; }
        public long DirectItemCount   { get; set; }
    }
}
