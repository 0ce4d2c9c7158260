using welvanix.core.framework.services.threads;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace welvanix.core.framework.services.communication.messageBus.rabbitMQ
{
    internal sealed class RabbitMQSubscribeAnyExchange : SubscribeAnyExchange<IModel>
    {
        #region Class Variables

        private readonly Dictionary<string, object> args;

        /// <summary>
        /// Consumer ids per key; each set is locked when read or changed, since HashSet is not
        /// thread-safe.
        /// </summary>
        private readonly ConcurrentDictionary<string, HashSet<int>> keyConsumerIds = new ConcurrentDictionary<string, HashSet<int>>();

        /// <summary>
        /// Broker consumer tags per consumer id and key.
        /// </summary>
        private readonly ConcurrentDictionary<Tuple<int, string>, string> consumerTags = new ConcurrentDictionary<Tuple<int, string>, string>();

        #endregion Class Variables

        #region Constructors

        public RabbitMQSubscribeAnyExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, IModel model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool) : base(exchangeName, receiveExclusive, hostName, processId, model, currentMessage, objectSerializer, threadPool)
        {
            args = new Dictionary<string, object>
            {
                //  Automatically delete all messages after a minute; this is a safety precaution for preventing
                //  overflowing queues.

                { "x-message-ttl", 60000 }
            };
        }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.ExchangeDeclare(exchangeName, ExchangeType.Direct);
        }
        #endregion Exchange Implementation
        #region SubscribeExchange Implementation

        public override int Bind<TMessage>(Action<TMessage> consumer, string[] keys = null)
        {
            //  Create new consumer id.

            int consumerId = Interlocked.Increment(ref nextConsumerId);

            keys = keys ?? new[] { string.Empty };

            // A single broker consumer serves all keys of this Bind, so each id gets its own
            // broker consumer.
            EventingBasicConsumer basicConsumer = new EventingBasicConsumer(model);

            basicConsumer.Received += (model, ea) =>
            {
                threadPool.QueueUserWorkItem<object>(data =>
                {
                    byte[] messageBuffer = ea.Body;
                    string message = Encoding.UTF8.GetString(messageBuffer);

                    currentMessage.SetCurrentMessage(messageBuffer);

                    consumer(objectSerializer.Deserialize<TMessage>(message, true));

                    currentMessage.SetCurrentMessage(null);

                }, null, ThreadPoolService.Priority.InterProcessCommunication);
            };

            //  Iterate over all keys provided: A key may be bound many times (i.e. multiple consumers can use the same key),
            //  but multiple keys can be bound to a key as well.

            foreach (string k in keys)
            {
                string key = k ?? string.Empty;

                //  Intentionally synchronized: The creation of consumer and binding to the dictionary must occur atomically.
                //  Otherwise Unbind could possibly unsubscribe a queue not yet subscribed completely .

                HashSet<int> consumerIds = keyConsumerIds.GetOrAdd(key, _ => new HashSet<int>());

                lock (consumerIds)
                {
                    consumerIds.Add(consumerId);
                }

                //  If an key is completely empty assume to the service has been created with the old setup, i.e.
                //  create a default queue in case this in fact us the case.

                string queueName = key.Length == 0 ? exchangeName : $"{exchangeName}_{key}";

                model.QueueDeclare(queueName, false, false, true, args);
                model.QueueBind(queueName, exchangeName, key);
                // Each Bind starts another broker consumer on the shared queue, and the broker
                // spreads messages across them.
                string consumerTag = model.BasicConsume(queueName, true, string.Empty, false, receiveExclusive, new Dictionary<string, object>(), basicConsumer);
                consumerTags[Tuple.Create(consumerId, key)] = consumerTag;
            }

            return consumerId;
        }

        public override void Unbind(int consumerId, string[] keys = null)
        {
            keys = keys ?? new[] { string.Empty };

            foreach (string k in keys)
            {
                string key = k ?? string.Empty;
                string queueName = key.Length == 0 ? exchangeName : $"{exchangeName}_{key}";

                if (consumerTags.TryRemove(Tuple.Create(consumerId, key), out string consumerTag))
                {
                    model.BasicCancel(consumerTag);
                }

                //  Synchronized to avoid situation where subscribe threads reconnect a just deleted queue.

                if (keyConsumerIds.TryGetValue(key, out HashSet<int> consumerIds))
                {
                    lock (consumerIds)
                    {
                        // -1 unbinds the queue whatever its consumers; the id set itself is left
                        // in place.
                        if (consumerId == -1 || (consumerIds.Remove(consumerId) && consumerIds.Count == 0))
                        {
                            model.QueueUnbind(queueName, exchangeName, key, null);
                        }
                    }
                }
            }
        }

        #endregion SubscribeExchange Implementation
    }
}
