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
    internal sealed class RabbitMQSubscribeAllExchange : SubscribeAllExchange<IModel>
    {
        private Dictionary<string, object> args;

        #region Constructors

        public RabbitMQSubscribeAllExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, IModel model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool) : base(exchangeName, receiveExclusive, hostName, processId, model, currentMessage, objectSerializer, threadPool) { }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.ExchangeDeclare(exchangeName, ExchangeType.Direct);
        }
        protected override void Subscribe(bool receiveExclusive)
        {
            args = new Dictionary<string, object>
            {
                //  Automatically delete all messages after a minute; this is a safety precaution for preventing
                //  overflowing queues.

                { "x-message-ttl", 60000 }
            };

            // Not durable, not exclusive, auto-delete: the queue goes away once its last consumer
            // stops.
            model.QueueDeclare(queueName, false, false, true, args);

            EventingBasicConsumer consumer = new EventingBasicConsumer(model);

            consumer.Received += (model, ea) =>
            {
                // Work is moved off the broker delivery thread; consumers therefore run in
                // parallel with later deliveries.
                threadPool.QueueUserWorkItem<object>(data =>
                {
                    byte[] messageBuffer = ea.Body;

                    string message = Encoding.UTF8.GetString(messageBuffer);

                    //  Retrieve all keyConsumers attached to a key. Note that a
                    //  message delivered to the the exchange may yield multiple keys.

                    if (keyConsumer.TryGetValue(ea.RoutingKey, out ConcurrentDictionary<int, Action<string>> consumers))
                    {
                        // The raw message is only visible through currentMessage while this key's
                        // consumers run; an exception in a consumer leaves it set.
                        currentMessage.SetCurrentMessage(messageBuffer);

                        //  Invoke all keyConsumers for each key.

                        foreach (Action<string> innerConsumer in consumers.Values)
                        {
                            innerConsumer(message);
                        }

                        currentMessage.SetCurrentMessage(null);
                    }

                }, null, ThreadPoolService.Priority.InterProcessCommunication);
            };

            // Auto-ack is on, so a message is acked before any consumer runs and is lost if
            // handling fails.
            model.BasicConsume(queueName, true, string.Empty, false, receiveExclusive, args, consumer);
        }

        #endregion Exchange Implementation

        #region SubscribeExchange Implementation

        public override int Bind<TMessage>(Action<TMessage> consumer, string[] keys = null)
        {
            //  Create new consumer id.

            int consumerId = Interlocked.Increment(ref nextConsumerId);

            // Without keys the consumer binds the empty routing key.
            keys = keys ?? new[] { string.Empty };

            //  Iterate over all keys provided: A key may be bound many times (i.e. multiple keyConsumers can use the same key),
            //  but multiple keys can be bound to a key as well.

            foreach (string k in keys)
            {
                string key = k ?? string.Empty;

                model.QueueBind(queueName, exchangeName, key);

                //  If keyConsumers do not exist for key, then create and subscribe.

                ConcurrentDictionary<int, Action<string>> consumers = keyConsumer.GetOrAdd(key, _ => new ConcurrentDictionary<int, Action<string>>());

                //  As we are creating the consumerId and add/update the dictionary in
                //  the same operation, we don't need any synchronization here.

                consumers[consumerId] = message => consumer(objectSerializer.Deserialize<TMessage>(message, true));
            }

            return consumerId;
        }

        public override void Unbind(int consumerId, string[] keys = null)
        {
            keys = keys ?? new[] { string.Empty };

            //  Iterate over all keys provided/evaluate one default key if none provided: A key may have
            //  multiple bound keyConsumers, and multiple keys can be bound to a key as well.

            foreach (string k in keys)
            {
                string key = k ?? string.Empty;

                // With -1 the key is removed whatever its consumers; otherwise the broker binding
                // is removed only when the last consumer of the key leaves.
                if (consumerId == -1 || (keyConsumer.TryGetValue(key, out ConcurrentDictionary<int, Action<string>> consumers) &&
                                         consumers.TryRemove(consumerId, out Action<string> action) &&
                                         consumers.Count == 0))
                {
                    //  Since we did not require synchronization during Bind we don't need
                    //  it here either.

                    keyConsumer.TryRemove(key, out consumers);
                    model.QueueUnbind(queueName, exchangeName, key, null);
                }
            }

        }

        #endregion SubscribeExchange Implementation
    }
}
