/*
 * Base class for subscriptions in which each subscribing instance gets its own queue. The
 * constructor builds a queue name that is unique per exchange, host, process and call. It then
 * hands over to the broker-specific Subscribe, so the queue exists once construction finishes.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using System;

namespace welvanix.core.framework.services.communication.messageBus
{
    public abstract class SubscribeAllExchange<TModel> : SubscribeExchange<TModel>
    {
        #region Instance Variables

        protected readonly string queueName;

        #endregion Instance Variables

        #region Constructors

        protected SubscribeAllExchange(string exchangeName, bool receiveExclusive, string hostName, int processId, TModel model, ICurrentMessage currentMessage, IObjectSerializer objectSerializer, IThreadPool threadPool)
                                        : base(exchangeName, hostName, processId, model, currentMessage, objectSerializer, threadPool)
        {
            // Example: exchange "orders", host "h1" and process 42 give "orders_h1_42_" plus 32
            // hex digits, because the GUID's dashes are removed.
            queueName = $"{this.exchangeName}_{this.hostName}_{this.processId}_{Guid.NewGuid().ToString().Replace("-", string.Empty)}";

            // Runs only after queueName is assigned, so the override can declare and consume that
            // queue; receiveExclusive is passed through here rather than stored.
            Subscribe(receiveExclusive);
        }

        #endregion Constructors

        #region Abstract Methods

        protected abstract void Subscribe(bool receiveExclusive);
        
        #endregion Abstract Methods
    }
}
