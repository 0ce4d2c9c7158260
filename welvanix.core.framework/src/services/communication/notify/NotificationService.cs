/*
 * Broadcasts named notifications with serialized data over the message bus's "notify" exchange and
 * runs the handlers registered locally for that name. Load builds a sender id and subscribes to
 * the exchange in receive-all mode. BroadcastNotify both publishes and runs local handlers
 * directly, and onNotifyReceived skips messages carrying this instance's own sender id so they are
 * not handled twice. Each handler call is queued on the thread pool, and handlers get the data
 * deserialized to the type they registered with.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.communication;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.communication.notify
{
    public sealed class NotificationService : Service, INotification
    {
        private const string ExchangeName = "notify";

        private int consumerId;

        private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, Action<string>>> messageNotifyHandlers
            = new ConcurrentDictionary<string, ConcurrentDictionary<long, Action<string>>>();

        /// <summary>
        /// One counter for handler ids across all message names, so an id is unique within this
        /// service and UnregisterNotifyHandler can search every name for it.
        /// </summary>
        private long nextId;

        [InjectedService(RunLevel.Load)] 
        private IThreadPool threadPool;
        
        [InjectedService(RunLevel.Load)] 
        private IMessageBus messageBus;
        
        [InjectedService(RunLevel.Load)] 
        private IObjectSerializer objectSerializer;

        [InjectedService(RunLevel.Load)]
        private IProgramId programId;

        private string senderId;
        
        public long RegisterNotifyHandler<T>(string message, Action<T> notifyHandler)
        {
            var handlers = messageNotifyHandlers.GetOrAdd(message, m => new ConcurrentDictionary<long, Action<string>>());

            var handlerId = Interlocked.Increment(ref nextId);
            
            // Stores a wrapper that deserializes the string to T on each call; null data gives the
            // handler default(T), for example 0 for int or null for a class.
            handlers[handlerId] = m => notifyHandler(m == null ? default : objectSerializer.Deserialize<T>(m, true));

            return handlerId;
        }

        public void UnregisterNotifyHandler(long handlerId)
        {
            foreach (var handlers in messageNotifyHandlers.Values.ToArray())
            {
                handlers.TryRemove(handlerId, out var _);
            }
        }

        public void BroadcastNotify<T>(string message, T data)
        {
            if (String.IsNullOrEmpty(message))
                throw new ArgumentNullException(message);

            var notify = new NotifyData
            {
                SenderId = senderId,
                Message = message,
                Data = data == null ? null : objectSerializer.Serialize(data, true)
            };

            // With receive-all, this instance's own subscription also gets the bus copy, which
            // onNotifyReceived drops by sender id because processNotify below already handled it.
            messageBus.Publish(ExchangeName, notify);
            
            processNotify(notify);
        }
        
        protected override void Load()
        {
            base.Load();

            // Set before subscribing, so a notification coming back from the bus is already
            // recognized as this instance's own.
            senderId = $"{programId.Id}.{ServiceManager.InstanceId}";

            consumerId = messageBus.Subscribe<NotifyData>(ExchangeName,
                onNotifyReceived, receiveAllMessages: true);
        }

        protected override void Exit()
        {
            messageBus.Unsubscribe(consumerId, ExchangeName);
            
            base.Exit();
        }

        private void onNotifyReceived(NotifyData notify)
        {
            if (notify.SenderId.Equals(senderId))
                return; // already processed, before broadcast it

            processNotify(notify);
        }
        
        private void processNotify(NotifyData notify)
        {
            // Names with no registered handlers are ignored. The handlers are copied first, so
            // registering or unregistering during the loop does not change this delivery.
            if (messageNotifyHandlers.TryGetValue(notify.Message, out var handlers))
            {
                // need to call each handler in its own thread, because it can block by its own...
                var handlersToCall = handlers.Values.ToArray();
                // ReSharper disable once ForCanBeConvertedToForeach
                // ReSharper disable once LoopCanBeConvertedToQuery
                for (var i = 0; i < handlersToCall.Length; i++)
                {
                    // A local per iteration, so each queued lambda calls its own handler rather
                    // than reading a shared loop variable.
                    var notifyHandler = handlersToCall[i];
                    
                    threadPool.QueueUserWorkItem<object>(_ => notifyHandler(notify.Data), null, 
                        ThreadPoolService.Priority.Normal);
                }
            }
        }
    }
}
