/*
 * Receives a stream of T elements that arrive in batches on a message bus under one stream id, and
 * hands them to a reader one element at a time. The bus callback receiveData buffers each batch,
 * acknowledges it by transaction id and signals a waiting reader; a batch with null Data marks the
 * end. Read blocks until an element is available, returns false once the stream is closed and
 * complete, and throws after the configured timeout passes with no activity.
 */
using welvanix.core.framework.data.communication;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace welvanix.core.framework.services.communication.stream
{
    public sealed class QueueReceiverStream<T> : QueueStream, IDisposable
    {
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;
        private readonly string streamId;
        private readonly int readTimeOutSeconds;

        private readonly int consumerId;

        private readonly ConcurrentQueue<T> dataQueue = new ConcurrentQueue<T>();
        private readonly AutoResetEvent dataReceived = new AutoResetEvent(false);
        private readonly ManualResetEvent streamClosed = new ManualResetEvent(false);

        /// <summary>
        /// Holds the highest TotalDataCount seen in any batch. It is compared against
        /// receivedDataCount so that a close message arriving before the last batches does not end
        /// reading early.
        /// </summary>
        private long expectedDataCount;
        private long receivedDataCount;

        public QueueReceiverStream(ServiceManager serviceManager, string streamId, int readTimeOutSeconds = 120)
        {
            this.messageBus = serviceManager.GetFeature<IMessageBus>(true);
            this.logger = serviceManager.GetFeature<ILogger>(true);
            this.streamId = streamId;
            // The timeout comes from application configuration under this key, and the constructor
            // argument is passed to that lookup.
            this.readTimeOutSeconds = serviceManager.GetFeature<IApplicationConfiguration>(true).GetValue("communication.queueStream.receiver.readTimeOutSeconds", readTimeOutSeconds);

            this.consumerId = messageBus.Subscribe<StreamData<T>>(DataQueueName, receiveData, receiveExclusive: true, receiveAllMessages: false, keys: new[] { this.streamId });
        }

        public void Dispose()
        {
            streamClosed?.Dispose();
            dataReceived?.Dispose();
            this.messageBus.Unsubscribe(this.consumerId, DataQueueName, new[] { streamId });
        }

        private void receiveData(StreamData<T> streamData)
        {
            try
            {
                Interlocked.Exchange(ref expectedDataCount, Math.Max(Interlocked.Read(ref expectedDataCount), streamData.TotalDataCount));

                if (streamData.Data == null)
                {
                    streamClosed?.Set();
                }
                else
                {
                    try
                    {
                        Interlocked.Add(ref receivedDataCount, streamData.Data.Length);
                        foreach (var d in streamData.Data)
                        {
                            dataQueue.Enqueue(d);
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.Error(this.GetType().Name, $"Error while receiving data on stream id = {this.streamId}: {e}");
                    }
                    finally
                    {
                        // The acknowledgment is published in finally, so the sender gets it even
                        // when enqueueing failed.
                        this.messageBus.Publish(AcknowledgmentQueueName, streamData.TransactionId, this.streamId);
                    }
                    dataReceived.Set();
                }
            }
            catch (Exception e)
            {
                this.logger.Error(this.GetType().Name, $"Error while receiving data on stream id = {this.streamId}: {e}");
            }
        }

        public bool IsClosed()
        {
            // A zero timeout checks the event without blocking, and once the event is set it stays
            // set.
            return this.streamClosed.WaitOne(0);
        }

        public bool Read(out T dataElement)
        {
            do
            {
                // Reading ends only when all three conditions hold. For example, with 10 elements
                // expected, 6 received and the close message already in, Read keeps looping until
                // the remaining 4 arrive and are consumed.
                if (this.streamClosed.WaitOne(0, false)
                    && Interlocked.Read(ref this.receivedDataCount) >= Interlocked.Read(ref this.expectedDataCount)
                    && this.dataQueue.Count == 0)
                {
                    dataElement = default(T);
                    return false;
                }

                // Dequeuing before waiting matters because dataReceived resets automatically.
                // Several batches may produce a single signal, and the queued elements must still
                // be drained.
                if (this.dataQueue.TryDequeue(out dataElement)) return true;
            } while (WaitHandle.WaitAny(new WaitHandle[] { this.dataReceived, this.streamClosed }, TimeSpan.FromSeconds(this.readTimeOutSeconds)) != WaitHandle.WaitTimeout);

            // Reached only when neither event fires within readTimeOutSeconds.
            throw new IOException($"No queue stream data received (stream id = {this.streamId})");
        }
    }
}
