/*
 * Delivers every message of an exchange to every local consumer bound to the message's key,
 * through one queue owned by this subscriber. Subscribe creates that queue and registers a single
 * broker callback, which moves each message onto the thread pool. Bind adds broker bindings and
 * per-key consumer wrappers to keyConsumer, and the callback reads those wrappers. Unbind removes
 * the wrappers and drops a key's broker binding once that key has no consumer left.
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
    internal sealed class NetMQSubscribeAllExchange : SubscribeAllExchange<INetMQ>
    {
        #region Constructors

        public NetMQSubscribeAllExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, INetMQ model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool) : base(exchangeName, receiveExclusive, hostName, processId, model, currentMessage, objectSerializer, threadPool) { }

        #endregion Constructors

        #region Exchange Implementation

        protected override void CreateModelExchange()
        {
            model.CreateExchange(exchangeName, false);
        }

        protected override void Subscribe(bool receiveExclusive)
        {
            // Messages left unprocessed for a minute are dropped, as with the RabbitMQ queues.
            model.CreateQueue(queueName, 60000);

            // The broker callback only queues work. Decoding and consumer calls run on a pool
            // thread at inter-process priority, so the receiving thread is not held up while
            // consumers run.
            model.Subscribe(queueName, (key, messageBuffer) => threadPool.QueueUserWorkItem<object>(data =>
            {
                // A null key is looked up as the empty key, matching how Bind stores keys; a
                // message whose key has no registered consumers is ignored.
                if (keyConsumer.TryGetValue(key ?? string.Empty, out ConcurrentDictionary<int, Action<string>> consumers))
                {
                    string message = Encoding.UTF8.GetString(messageBuffer);

                    // The raw buffer is exposed through currentMessage while the consumers of this
                    // message run, and cleared once they are done.
                    currentMessage.SetCurrentMessage(messageBuffer);

                    // Every consumer of the key gets the same decoded string and deserializes it
                    // in its own wrapper from Bind.
                    foreach (Action<string> innerConsumer in consumers.Values)
                    {
                        innerConsumer(message);
                    }

                    currentMessage.SetCurrentMessage(null);
                }
            }, null, ThreadPoolService.Priority.InterProcessCommunication), receiveExclusive);
        }

        #endregion Exchange Implementation

        #region SubscribeExchange Implementation

        public override int Bind<TMessage>(Action<TMessage> consumer, string[] keys = null)
        {
            // Ids come from a shared counter, so each Bind returns a new id, even when the same
            // consumer is bound twice.
            int consumerId = Interlocked.Increment(ref nextConsumerId);

            // Null or missing keys become the empty key, e.g. {null, "a"} becomes {"", "a"}, the
            // same form the callback and Unbind use.
            keys = (keys ?? new[] { string.Empty }).Select(k => k ?? string.Empty).ToArray();

            // The broker binding is requested for every key on each call, including keys already
            // bound for earlier consumers.
            model.Bind(exchangeName, queueName, keys);

            foreach (string key in keys)
            {
                // Each wrapper deserializes the string into its own TMessage, so consumers sharing
                // a key can each use a different message type.
                keyConsumer.GetOrAdd(key, _ => new ConcurrentDictionary<int, Action<string>>())[consumerId] = message => consumer(objectSerializer.Deserialize<TMessage>(message, true));
            }

            return consumerId;
        }

        /// <summary>
        /// The broker binding of a key is removed with its last consumer, or at once with -1; keys
        /// never bound here are left alone.
        /// </summary>
        public override void Unbind(int consumerId, string[] keys = null)
        {
            // A key is unbound at the broker only if its entry is removed from keyConsumer: with
            // -1, any key present; otherwise only when removing this consumer leaves the key
            // empty. E.g. with consumers 3 and 5 on "a", Unbind(3, {"a"}) keeps the binding, and a
            // later Unbind(5, {"a"}) removes it.
            string[] unboundKeys = (keys ?? new[] { string.Empty }).Select(k => k ?? string.Empty)
                .Where(key => (consumerId == -1 || (keyConsumer.TryGetValue(key, out ConcurrentDictionary<int, Action<string>> consumers) &&
                                                    consumers.TryRemove(consumerId, out _) && consumers.IsEmpty)) &&
                              keyConsumer.TryRemove(key, out _))
                .ToArray();

            if (unboundKeys.Length > 0)
            {
                model.Unbind(exchangeName, queueName, unboundKeys);
            }
        }

        #endregion SubscribeExchange Implementation
    }
}
