/*
 * Sends typed data over a message bus as one stream identified by streamId and blocks each write
 * until the receiver acknowledges it. Each Write publishes a batch with a new transaction id and
 * the running element total, parks an event under that id and waits. ReceiveAcknowledgment, fed by
 * the acknowledgment subscription, removes and signals that event. A timer callback publishes
 * empty keep-alive batches after a minute of silence, and Dispose publishes a final data-less
 * batch and then stops the timer and the subscription.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using welvanix.core.framework.data.communication;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.timer;

namespace welvanix.core.framework.services.communication.stream
{
    public sealed class QueueSenderStream<T> : QueueStream, IDisposable
    {
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;
        private readonly IIntervalElapsed intervalElapsed;
        private readonly ICurrentTime currentTime;
        /// <summary>
        /// Maps pending transaction ids to the events their writers wait on; keep-alive ids map to
        /// null because no writer waits for them.
        /// </summary>
        private readonly ConcurrentDictionary<int, AutoResetEvent> acknowledgmentEvents =
            new ConcurrentDictionary<int, AutoResetEvent>();
        private readonly string streamId;
        private readonly int acknowledgmentTimeOutSeconds;
        private readonly int handlerId;
        private readonly int consumerId;
        private DateTime lastDataTime;
        private int nextTransactionId;
        /// <summary>
        /// Running count of the elements sent; each batch carries the value after its own elements
        /// are added.
        /// </summary>
        private long totalDataCount;

        public QueueSenderStream(ServiceManager serviceManager,
            string streamId, int acknowledgmentTimeOutSeconds = 5)
        {
            messageBus = serviceManager.GetFeature<IMessageBus>();
            logger = serviceManager.GetFeature<ILogger>();
            intervalElapsed = serviceManager.GetFeature<IIntervalElapsed>();
            currentTime = serviceManager.GetFeature<ICurrentTime>();
            // The returned id is kept only so that Dispose can remove the handler.
            handlerId = intervalElapsed.RegisterIntervalElapsedHandler(
                30, SendEmptyData);
            lastDataTime = currentTime.GetCurrentUtcTime();
            this.streamId = streamId;
            // The configured value overrides the constructor argument, which only serves as the
            // default.
            this.acknowledgmentTimeOutSeconds = serviceManager.
                GetFeature<IApplicationConfiguration>().GetValue("communication." +
                    "queueStream.sender.acknowledgmentTimeOutSeconds", acknowledgmentTimeOutSeconds);
            // Receives only the acknowledgments keyed with this stream id.
            consumerId = messageBus.Subscribe<int>(AcknowledgmentQueueName, ReceiveAcknowledgment,
                receiveExclusive: false, keys: new[] { streamId });
        }

        public void Dispose()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(handlerId);
            // The closing batch has no transaction id and null data, unlike the empty array of a
            // keep-alive, and nothing waits for its acknowledgment.
            StreamData<T> streamData = new StreamData<T>
            {
                TotalDataCount = (int)Interlocked.Read(ref totalDataCount),
                Data = null
            };
            WriteStreamData(streamData);
            messageBus.Unsubscribe(consumerId, AcknowledgmentQueueName, new[] { streamId });
        }

        private void ReceiveAcknowledgment(int transactionId)
        {
            // Removing the entry means each transaction is signalled at most once; an
            // acknowledgment that arrives after its write timed out finds no entry and is logged
            // as unexpected.
            if (acknowledgmentEvents.TryRemove(transactionId,
                out AutoResetEvent acknowledgmentEvent))
            {
                if (acknowledgmentEvent != null)
                {
                    acknowledgmentEvent.Set();
                }
            }
            else
            {
                logger.Error(GetType().Name, $"Unexpected transaction id = {transactionId},"
                    + $" stream id = {streamId}");
            }
        }

        public void Write(T dataElement)
        {
            Write(new T[] { dataElement });
        }

        public void Write(T[] dataElements)
        {
            if (dataElements == null)
            {
                throw new ArgumentNullException(nameof(dataElements));
            }

            using (AutoResetEvent acknowledgmentEvent = new AutoResetEvent(false))
            {
                // For writes of 3 and then 2 elements, the batches carry transaction ids 1 and 2
                // and totals 3 and 5.
                StreamData<T> streamData = new StreamData<T>
                {
                    TransactionId = Interlocked.Increment(ref nextTransactionId),
                    TotalDataCount = (int)Interlocked.Add(ref totalDataCount, dataElements.Length),
                    Data = dataElements
                };
                // The event is stored before publishing so that an acknowledgment arriving at once
                // still finds it.
                acknowledgmentEvents[streamData.TransactionId] = acknowledgmentEvent;
                WriteStreamData(streamData);
                if (!acknowledgmentEvent.WaitOne(TimeSpan.FromSeconds(acknowledgmentTimeOutSeconds)))
                {
                    // Dropping the entry stops a late acknowledgment from calling Set on the
                    // event, which the using block disposes.
                    acknowledgmentEvents.TryRemove(streamData.TransactionId, out AutoResetEvent _);
                    throw new IOException("No receiver for stream data present (stream id = " + streamId + ")");
                }
            }
        }

        private void WriteStreamData(StreamData<T> streamData)
        {
            messageBus.Publish(DataQueueName, streamData, streamId);
            // Every publish, keep-alives included, resets the idle time that SendEmptyData checks.
            lastDataTime = currentTime.GetCurrentUtcTime();
        }

        // Each stream must send all data until the end.
        // Otherwise the receiver does not know when the stream has ended.
        // If the sender is sending data at irregular intervals, the receiver
        // waits for ever.
        // We therefore have to periodically send an empty number of data elements
        // after the stream is not used anymore by the sender.
        private void SendEmptyData(
            DateTime lastIntervalTime, DateTime currentIntervalTime)
        {
            // Only send empty data if we did not send anything for at least one minute.
            if (currentIntervalTime.Subtract(lastDataTime).TotalSeconds >= 60)
            {
                // Repeats the current total without adding to it.
                StreamData<T> streamData = new StreamData<T>
                {
                    TransactionId = Interlocked.Increment(ref nextTransactionId),
                    TotalDataCount = (int)Interlocked.Read(ref totalDataCount),
                    Data = Array.Empty<T>()
                };
                // The null placeholder lets the acknowledgment be consumed without being logged as
                // unexpected.
                acknowledgmentEvents[streamData.TransactionId] = null;
                WriteStreamData(streamData);
            }
        }
    }
}
