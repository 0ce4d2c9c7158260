using System;
using System.Collections.Concurrent;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.threads;

namespace welvanix.core.framework.services.communication.inMemory
{
    /// <summary>
    /// Bus that keeps exchanges in a dictionary in this process. Exit sets the dictionary to null,
    /// which marks the service as stopped.
    /// </summary>
    public sealed class InMemoryMessageBusService : Service, IMessageBus
    { 
        private const int WaitForExchangeTimeout = 1000 * 10; // wait x seconds for a exchange to become available
        private const int MessageTtl = 1000 * 60; // messages are kept for x seconds

        private readonly bool synchronousProcessing;

        [InjectedService(RunLevel.Load)] 
        private IThreadPool threadPool;

        [InjectedService(RunLevel.Load)] 
        private ICurrentTime currentTime;

        private ConcurrentDictionary<string, Exchange> exchanges = new ConcurrentDictionary<string, Exchange>();

        public InMemoryMessageBusService(bool synchronousProcessing = false)
        {
            this.synchronousProcessing = synchronousProcessing;
        }

        /// <summary>
        /// A bus whose service manager has exited is not handed to later service managers.
        /// </summary>
        public bool IsStopped => exchanges == null;

        public bool HasConsumer(string exchangeOrQueueName, string key)
        {
            return exchanges.TryGetValue(exchangeOrQueueName, out var exchange) && exchange.HasConsumer(key);
        }

        public void Publish<TMessage>(string exchangeName, TMessage message, string key = null, Action<TMessage, int> messageNotDeliverableHandler = null)
        {
            // A null dictionary means the bus was stopped; a null clock means injection has not
            // happened yet. In both cases the message is dropped silently.
            if (exchanges == null || currentTime == null)
                return;

            if (exchanges.TryGetValue(exchangeName, out var exchange))
            {
                exchange.Publish(message, key, messageNotDeliverableHandler);
                return;
            }

            // With no exchange and a handler, the message is reported as not routable instead of
            // creating the exchange.
            if (messageNotDeliverableHandler != null)
            {
                messageNotDeliverableHandler(message, 5 /*NO_ROUTE*/);
                return;
            }

            // Exchange will be create, and the message will be published,
            // but if there are no consumers, the message will be received by nobody (fanout).

            exchange = exchanges.GetOrAdd(exchangeName,
                name => new Exchange(threadPool, exchangeName, 
                    synchronousProcessing, WaitForExchangeTimeout, MessageTtl, false, () => currentTime.GetCurrentUtcTime()));

            exchange.Publish(message, key, messageNotDeliverableHandler);
        }

        public int Subscribe<TMessage>(string exchangeName, Action<TMessage> consumer,
            bool receiveExclusive = false, bool receiveAllMessages = true, string[] keys = null)
        {
            if (exchanges == null)
                return 0; // service has been stopped
            
            // The factory passes the outer exchangeName; it is the same value as name.
            var exchange = exchanges
                .GetOrAdd(exchangeName,
                    name => new Exchange(threadPool, exchangeName,
                        synchronousProcessing, WaitForExchangeTimeout, MessageTtl, receiveAllMessages, () => currentTime.GetCurrentUtcTime()));
            
            return exchange.Subscribe(consumer, keys, receiveExclusive);
        }

        public void Unsubscribe(int consumerId, string exchangeName, string[] keys = null)
        {
            Exchange exchange = null;
            if (exchanges?.TryGetValue(exchangeName, out exchange) == true && exchange != null)
            {
                exchange.Unsubscribe(consumerId, keys);
            }
        }
        
        // Cleanup can't be done, because in-memory messagebus can't know if an exchange will be used later on...
        public void DeleteUnusedResources()
        {
        }

        protected override void Exit()
        {
            if (exchanges == null)
                return;

            base.Exit();

            // Snapshot before the null assignment, so late publishers see a stopped bus while the
            // existing exchanges are shut down.
            var exchangeToShutdown = exchanges.Values.ToArray();

            exchanges = null;

            foreach (var exchange in exchangeToShutdown)
            {
                exchange.Shutdown();
            }
        }
    }
}
