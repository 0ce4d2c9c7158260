/*
 * Feature contract for exchange-based messaging: publish to an exchange with an optional key, and
 * subscribe a consumer to get an int id, which is later passed to Unsubscribe.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    [SuppressTracing]
    public interface IMessageBus : IFeature
    {
        bool HasConsumer(string exchangeOrQueueName, string key);

        /// <summary>
        /// messageNotDeliverableHandler receives the message that was not delivered together with
        /// an int code.
        /// </summary>
        void Publish<TMessage>(string exchangeName, TMessage message, string key = null, Action<TMessage, int> messageNotDeliverableHandler = null);

        int Subscribe<TMessage>(string exchangeName, Action<TMessage> consumer, bool receiveExclusive = false, bool receiveAllMessages = true, string[] keys = null);

        /// <summary>
        /// consumerId is the value that Subscribe returned.
        /// </summary>
        void Unsubscribe(int consumerId, string exchangeName, string[] keys = null);

        void DeleteUnusedResources();
    }
}
