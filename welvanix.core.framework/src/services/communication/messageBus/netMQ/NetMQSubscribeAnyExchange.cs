/*
 * Spreads the messages of an exchange over competing consumers. Each key gets its own named queue,
 * and every Bind subscribes that queue again, so consumers on the same key share its messages.
 * keySubscribers stores the subscriptions by key and consumer id, and Unbind uses it to end them.
 * Each delivery is decoded, deserialized and passed on the thread pool to the one consumer whose
 * subscription received it.
 */
using welvanix.core.framework.services.threads;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.netMQ;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;

namespace welvanix.core.framework.services.communication.messageBus.netMQ
{
    internal sealed class NetMQSubscribeAnyExchange : SubscribeAnyExchange<INetMQ>
    {
        /// <summary>
        /// Broker subscriptions per key and consumer id; each Bind subscribes the shared key queue
        /// once more, so the broker hands each message to one of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<int, IQueueSubscriber>> keySubscribers = new ConcurrentDictionary<string, ConcurrentDictionary<int, IQueueSubscriber>>();

        #region Constructors

        public NetMQSubscribeAnyExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, INetMQ model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool) : base(exchangeName, receiveExclusive, hostName, processId, model, currentMessage, objectSerializer, threadPool) { }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.CreateExchange(exchangeName, false);
        }

        #endregion Exchange Implementation

        #region SubscribeExchange Implementation

        public override int Bind<TMessage>(Action<TMessage> consumer, string[] keys = null)
        {
            // Ids come from a shared counter; one id covers all the subscriptions this call makes,
            // one per key.
            int consumerId = Interlocked.Increment(ref nextConsumerId);

            foreach (string key in (keys ?? new[] { string.Empty }).Select(k => k ?? string.Empty))
            {
                // Queue names derive from the key, so every binder of the same key meets on the
                // same queue: exchange "orders" with key "eu" gives "orders_eu", and the empty key
                // gives "orders".
                string queueName = key.Length == 0 ? exchangeName : $"{exchangeName}_{key}";

                // Queue creation and binding are repeated on each Bind, also for a queue an
                // earlier consumer already made.
                model.CreateQueue(queueName, 60000);
                model.Bind(exchangeName, queueName, new[] { key });

                // The subscriber is stored under its key and consumer id so that Unbind can end
                // exactly this subscription.
                keySubscribers.GetOrAdd(key, _ => new ConcurrentDictionary<int, IQueueSubscriber>())[consumerId] =
                    model.Subscribe(queueName, (messageKey, messageBuffer) => threadPool.QueueUserWorkItem<object>(data =>
                    {
                        // messageKey is not used here because the queue carries only one key; the
                        // raw buffer is set as the current message only around this consumer's
                        // call.
                        currentMessage.SetCurrentMessage(messageBuffer);

                        consumer(objectSerializer.Deserialize<TMessage>(Encoding.UTF8.GetString(messageBuffer), true));

                        currentMessage.SetCurrentMessage(null);
                    }, null, ThreadPoolService.Priority.InterProcessCommunication), receiveExclusive);
            }

            return consumerId;
        }

        /// <summary>
        /// -1 ends every subscription of the keys; the broker drops a key queue once it has no
        /// subscriber left.
        /// </summary>
        public override void Unbind(int consumerId, string[] keys = null)
        {
            // Keys are normalized as in Bind, so null and the empty key refer to the same
            // subscriptions.
            foreach (string key in (keys ?? new[] { string.Empty }).Select(k => k ?? string.Empty))
            {
                if (keySubscribers.TryGetValue(key, out ConcurrentDictionary<int, IQueueSubscriber> subscribers))
                {
                    // With -1 the ids are copied first, so the removals inside the loop run over a
                    // fixed list; an id with no subscription to the key is passed over by
                    // TryRemove.
                    foreach (int id in consumerId == -1 ? subscribers.Keys.ToArray() : new[] { consumerId })
                    {
                        // Removing before calling Unsubscribe means a repeated Unbind for the same
                        // id finds nothing and does not unsubscribe twice.
                        if (subscribers.TryRemove(id, out IQueueSubscriber subscriber))
                        {
                            subscriber.Unsubscribe();
                        }
                    }
                }
            }
        }

        #endregion SubscribeExchange Implementation
    }
}
