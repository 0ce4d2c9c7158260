/*
 * Keeps broker-wide counts of connections, exchanges, queues, published messages and processed
 * messages. Each method adjusts one field of the shared BrokerPerformanceCounterData atomically
 * through Interlocked, so threads can update the same counter object without locks.
 */
using System.Threading;

namespace welvanix.core.framework.services.netMQ.broker
{
    public sealed class BrokerPerformanceCounter
    {
        /// <summary>
        /// The same data instance lives as long as the counter, so readers see live fields rather
        /// than a snapshot.
        /// </summary>
        public BrokerPerformanceCounterData Counter { get; } = new BrokerPerformanceCounterData();

        public void AddConnection()
        {
            Interlocked.Increment(ref Counter.ConnectionCount);
        }

        public void RemoveConnection()
        {
            Interlocked.Decrement(ref Counter.ConnectionCount);
        }

        public void AddExchange()
        {
            Interlocked.Increment(ref Counter.ExchangeCount);
        }

        public void RemoveExchange()
        {
            Interlocked.Decrement(ref Counter.ExchangeCount);
        }

        public void AddQueue()
        {
            Interlocked.Increment(ref Counter.QueueCount);
        }

        public void RemoveQueue()
        {
            Interlocked.Decrement(ref Counter.QueueCount);
        }

        public void AddPublishMessage()
        {
            Interlocked.Increment(ref Counter.PublishedMessageCount);
        }

        public void AddProcessedMessage()
        {
            Interlocked.Increment(ref Counter.ProcessedMessageCount);
        }
    }

    public sealed class BrokerPerformanceCounterData
    {
        /// <summary>
        /// These are public fields rather than properties because Interlocked needs a ref to a
        /// field.
        /// </summary>
        public long ConnectionCount;
        public long ExchangeCount;
        public long QueueCount;
        public long PublishedMessageCount;
        public long ProcessedMessageCount;
    }
}
