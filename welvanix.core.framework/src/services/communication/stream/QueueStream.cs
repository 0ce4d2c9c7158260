/*
 * Names the message bus queues for stream data and acknowledgments, which stream classes inherit.
 */
namespace welvanix.core.framework.services.communication.stream
{
    public abstract class QueueStream
    {
        protected readonly string AcknowledgmentQueueName = "stream.acknowledgment";
        protected readonly string DataQueueName = "stream.data";
    }
}
