/*
 * Shared state and contract for the subscribe side of an exchange: host, process, serializer,
 * thread pool and a map from routing key to consumers. Derived classes fill that map in Bind,
 * remove entries in Unbind, and hand each consumer the message as a UTF-8 string.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace welvanix.core.framework.services.communication.messageBus
{
    public abstract class SubscribeExchange<TModel> : Exchange<TModel>
    {
        #region Readonly & Const Variables

        protected readonly string hostName;
        protected readonly ICurrentMessage currentMessage;
        protected readonly IObjectSerializer objectSerializer;
        protected readonly int processId;
        protected readonly IThreadPool threadPool;

        /// <summary>
        /// Routing key, then consumer id, then a handler that deserializes the raw string into the
        /// type the consumer subscribed with; an empty string stands for the default key.
        /// </summary>
        protected readonly ConcurrentDictionary<string, ConcurrentDictionary<int, Action<string>>> keyConsumer = new ConcurrentDictionary<string, ConcurrentDictionary<int, Action<string>>>();
        #endregion Readonly & Const Variables

        #region Instance Variables

        /// <summary>
        /// Shown subclasses take ids with Interlocked.Increment, so the first id handed out is 2;
        /// -1 is reserved as "all consumers" in Unbind.
        /// </summary>
        protected int nextConsumerId = 1;

        #endregion Instance Variables

        #region Constructors

        protected SubscribeExchange(string exchangeName, string hostName, int processId, TModel model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool) : base(exchangeName, model)
        {
            this.hostName = hostName;
            this.processId = processId;
            this.currentMessage = currentMessage;
            this.objectSerializer = objectSerializer;
            this.threadPool = threadPool;
        }

        #endregion Constructors

        #region Abstract methods

        public abstract int Bind<TMessage>(Action<TMessage> consumer, string[] keys = null);

        /// <summary>
        /// Passing consumerId -1 unbinds each given key no matter which consumers remain; null keys
        /// means the empty key only.
        /// </summary>
        public abstract void Unbind(int consumerId, string[] keys = null);
        #endregion Abstract methods

        #region Overridden Property Implementations

        /// <summary>
        /// A snapshot array, so Exit can walk every bound key while Unbind removes entries from the
        /// live dictionary.
        /// </summary>
        public string[] Keys => keyConsumer.Keys.ToArray();

        #endregion Overridden Property Implementations
    }
}
