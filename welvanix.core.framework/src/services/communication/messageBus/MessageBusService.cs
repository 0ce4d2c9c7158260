using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.timer;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;

namespace welvanix.core.framework.services.communication.messageBus
{
    /// <summary>
    /// Base for a message bus over a broker model of type TMessageBroker; keeps one publish
    /// exchange and one subscribe exchange per exchange name and tracks handlers for messages that
    /// may come back undelivered.
    /// </summary>
    public abstract class MessageBusService<TMessageBroker, TConfiguration, TMessageId> : Service, IMessageBus, IFeature
    {
        #region Class Variables

        /// <summary>
        /// Seconds a not-deliverable handler stays registered; after that a returned message is no
        /// longer reported to its publisher.
        /// </summary>
        private const double MaxUndeliverableMessageAge = 30;

        protected TConfiguration configuration;
        protected TMessageBroker broker;

        private readonly ConcurrentDictionary<string, PublishExchange<TMessageBroker, TMessageId>> publishExchanges = new ConcurrentDictionary<string, PublishExchange<TMessageBroker, TMessageId>>();
        private readonly ConcurrentDictionary<string, SubscribeExchange<TMessageBroker>> subscribeExchanges = new ConcurrentDictionary<string, SubscribeExchange<TMessageBroker>>();

        /// <summary>
        /// Keyed by the id the broker returns for a publish; an entry exists only while the handler
        /// may still be called.
        /// </summary>
        private readonly ConcurrentDictionary<TMessageId, Action<int>> undeliverableMessageActions = new ConcurrentDictionary<TMessageId, Action<int>>();
        /// <summary>
        /// Holds publish time and id in publish order, so the oldest entry is always at the head
        /// and expiry can stop at the first young one.
        /// </summary>
        private readonly ConcurrentQueue<Tuple<DateTime, TMessageId>> undeliverableMessagesQueue = new ConcurrentQueue<Tuple<DateTime, TMessageId>>();

        [InjectedService(RunLevel.Load)]
        protected ICredentialManager credentialManager;
        [InjectedService(RunLevel.Load)]
        protected IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Load)]
        protected IThreadPool threadPool;
        [InjectedService(RunLevel.Load)]
        protected IEnvironment environment;
        [InjectedService(RunLevel.Load)]
        protected IObjectSerializer objectSerializer;
        [InjectedService(RunLevel.Load)]
        protected ITimer timer;
        [InjectedService(RunLevel.Load)]
        protected ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)]
        protected ICurrentMessage currentMessage;
        [InjectedService(RunLevel.Load)]
        protected ICertificates certificates;

        #endregion Class Variables

        #region Abstract Methods

        public abstract bool HasConsumer(string exchangeOrQueueName, string key);

        public abstract void DeleteUnusedResources();

        protected abstract PublishExchange<TMessageBroker, TMessageId> CreatePublishExchange(string exchangeName);
        protected abstract SubscribeAllExchange<TMessageBroker> CreateSubscribeAllExchange(string exchangeName, bool receiveExclusive);
        protected abstract SubscribeAnyExchange<TMessageBroker> CreateSubscribeAnyExchange(string exchangeName, bool receiveExclusive);
        protected abstract void RegisterUnhandledMessage(Action<TMessageId, int> onUnhandledMessageAction);
        protected abstract TMessageBroker CreateModel();
        protected abstract void CloseModel();
        protected abstract TConfiguration LoadConfiguration(IApplicationConfiguration applicationConfiguration, ICredentialManager credentialManager);
        protected abstract int TranslateBrokerErrorCode(int errorCode);

        #endregion Abstract Methods

        #region IMessageBus Implementation

        public void Publish<TMessage>(string exchangeName, TMessage message, string key = null, Action<TMessage, int> messageNotDeliverableHandler = null)
        {
            //  Not sure whether a publish can be interrupted without an (inexact) ObjectDisposedException.
            //	The problem with this behavior is that it creates immense problems in the case of logging
            //	because the last log statements for a service would often result in this exception being
            //	triggered. Therefore the decision to ignore an publish exception on application exit.

            try
            {
                if (string.IsNullOrEmpty(exchangeName))
                {
                    throw new ArgumentNullException(nameof(exchangeName));
                }

                // Once running, a missing broker means the model was closed; the caller is told
                // with error code 1 instead of getting an exception.
                if (ServiceManager.CurrentRunLevel >= RunLevel.Run && broker == null)
                {
                    messageNotDeliverableHandler?.Invoke(message, 1);

                    return;
                }

                // The exchange is created on first publish to a name and reused afterwards;
                // GetOrAdd may call the factory more than once under contention.
                PublishExchange<TMessageBroker, TMessageId> exchange = publishExchanges.GetOrAdd(exchangeName, CreatePublishExchange);

                string serializedMessage = objectSerializer.Serialize(message, true);
                byte[] data = Encoding.UTF8.GetBytes(serializedMessage);

                // 268435456 bytes is 256 MiB; such a message is still published, only logged.
                if (data.Length > 268435456)
                {
                    // Substring throws if the text is shorter than 8192 characters; at this size
                    // the text is always longer.
                    LogWarning($"Over-sized message with {data.Length} bytes! Message = {serializedMessage.Substring(0, 8192)}");
                }

                // Asking for delivery reports only when a handler exists, so messages without one
                // are never returned.
                TMessageId messageId = exchange.Publish(key ?? string.Empty, messageNotDeliverableHandler != null, data);

                if (messageNotDeliverableHandler != null)
                {
                    // Queued before the handler is stored, so every stored handler has an expiry
                    // entry.
                    undeliverableMessagesQueue.Enqueue(Tuple.Create(currentTime.GetCurrentUtcTime(), messageId));

                    undeliverableMessageActions[messageId] = errorCode => messageNotDeliverableHandler(message, errorCode);
                }
            }
            catch (Exception ex)
            {
                // Errors are swallowed for the logging exchange and before the run level is
                // reached; everywhere else they are logged and rethrown.
                if (exchangeName != "logging" && ServiceManager.CurrentRunLevel >= RunLevel.Run)
                {
                    LogError($"Failed to publish new message on exchange {exchangeName}: {ex}");

                    throw;
                }
            }
        }

        /// <summary>
        /// The first subscription to a name decides between the all and any variants and the
        /// exclusive flag; later calls with other values reuse that exchange unchanged.
        /// </summary>
        public int Subscribe<TMessage>(string exchangeName, Action<TMessage> consumer, bool receiveExclusive = false, bool receiveAllMessages = true, string[] keys = null)
        {
            return subscribeExchanges.GetOrAdd(exchangeName, e =>
            {
                //  If receiveAllMessages is true, then messages received by any keys are distributed to all consumers of a service
                //  running on all hosts (e.g. for RabbitMQ there will be exactly one exchange subscription queue for each service
                //  running per host.

                //  On the other hand, if receiveAllMessages is false, then a message is only received if dedicated keys are subscribed.
                //  In this case, messages are delivered to exactly one receiver per host independent of the number of service instances
                //  consuming such messages (e.g. for RabbitMQ there will exactly one exchange subscription queue for each host).

                return receiveAllMessages ? CreateSubscribeAllExchange(exchangeName, receiveExclusive) as SubscribeExchange<TMessageBroker> :
                        CreateSubscribeAnyExchange(exchangeName, receiveExclusive) as SubscribeExchange<TMessageBroker>;
            }).Bind(consumer, keys);
        }

        /// <summary>
        /// Unknown exchange names are ignored, and unbind errors are logged rather than thrown.
        /// </summary>
        public void Unsubscribe(int consumerId, string exchangeName, string[] keys = null)
        {
            try
            {
                if (subscribeExchanges.TryGetValue(exchangeName, out SubscribeExchange<TMessageBroker> exchange))
                {
                    exchange.Unbind(consumerId, keys);
                }
            }
            catch (Exception ex)
            {
                LogError($"Failed to unbind exchange {exchangeName} keys: {ex}");
            }
        }

        #endregion IMessageBus Implementation

        #region IService Overrides

        /// <summary>
        /// The configuration must be loaded before the model is created, and the model must exist
        /// before the unhandled-message callback is registered on it.
        /// </summary>
        protected override void Load()
        {
            base.Load();

            configuration = LoadConfiguration(applicationConfiguration, credentialManager);

            broker = CreateModel();

            RegisterUnhandledMessage(onUnhandledMessage);
        }

        protected override void Activate()
        {
            base.Activate();

            // Expired not-deliverable handlers are swept once a minute, so a handler lives between
            // 30 and about 90 seconds.
            timer.RegisterTimerEventHandler(TimerEvent.MinuteChanged, removeUndeliverableMessageHandler);
        }

        protected override void Deactivate()
        {
            timer.UnregisterTimerEventHandler(TimerEvent.MinuteChanged, removeUndeliverableMessageHandler);

            base.Deactivate();
        }

        /// <summary>
        /// Exchanges are removed from the maps first, so calls made during shutdown create fresh
        /// entries instead of using ones being torn down.
        /// </summary>
        protected override void Exit()
        {
            publishExchanges.Clear();

            KeyValuePair<string, SubscribeExchange<TMessageBroker>>[] subKeyValuePairs = subscribeExchanges.ToArray();
            subscribeExchanges.Clear();

            //  First, it is important to unbind all keys individually because it's not sufficient to just unbind
            //  the empty key, individually bound keys are only removed from the xlist if each key is removed
            //  individually (tested with RabbitMQ).

            foreach (KeyValuePair<string, SubscribeExchange<TMessageBroker>> kvp in subKeyValuePairs)
            {
                try
                {
                    // -1 unbinds every consumer of each listed key.
                    kvp.Value.Unbind(-1, kvp.Value.Keys);
                }
                catch (Exception ex)
                {
                    LogError($"Failed to unbind exchange {kvp.Key} with keys: {ex}");
                }
            }

            //  Second, it is crucial to finally unbind the empty key otherwise the exchange subscription queue will be
            //  recreated again because of the service's internal periodic runtime status check.

            foreach (KeyValuePair<string, SubscribeExchange<TMessageBroker>> kvp in subKeyValuePairs)
            {
                try
                {
                    kvp.Value.Unbind(-1);
                }
                catch (Exception ex)
                {
                    LogError($"Failed to unbind exchange {kvp.Key} without keys: {ex}");
                }
            }

            try
            {
                CloseModel();
            }
            finally
            {
                // Cleared even if closing fails, so Publish sees a null broker and reports
                // messages as not deliverable.
                broker = default(TMessageBroker);
            }

            base.Exit();
        }

        #endregion IService Overrides

        #region Private Methods

        /// <summary>
        /// Called by the broker for a returned message; TryRemove makes sure the handler runs at
        /// most once and never after expiry.
        /// </summary>
        private void onUnhandledMessage(TMessageId messageId, int errorCode)
        {
            //  No need to handle undeliverableMessagesQueue of different services explicitly
            //  because undeliverableMessageActions is not shared across services.

            if (undeliverableMessageActions.TryRemove(messageId, out Action<int> messageNotDeliverableHandler))
            {
                messageNotDeliverableHandler(TranslateBrokerErrorCode(errorCode));
            }
        }

        /// <summary>
        /// Drops entries at least MaxUndeliverableMessageAge seconds old, e.g. one published at
        /// 12:00:10 is removed by the tick at 12:01:00 (50 s).
        /// </summary>
        private void removeUndeliverableMessageHandler(DateTime currentTime)
        {
            while (undeliverableMessagesQueue.TryPeek(out Tuple<DateTime, TMessageId> messageIdTime) &&
                   currentTime.Subtract(messageIdTime.Item1).TotalSeconds >= MaxUndeliverableMessageAge)
            {
                undeliverableMessagesQueue.TryDequeue(out messageIdTime);
                undeliverableMessageActions.TryRemove(messageIdTime.Item2, out Action<int> messageNotDeliverableHandler);
            }
        }

        #endregion Private Methods
    }
}
