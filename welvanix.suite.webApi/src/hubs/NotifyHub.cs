/*
 * SignalR hub named "Notify" that connects notification forwarders to clients. A static map from
 * connection id to a list of handler ids tracks the live connections. The first connection
 * registers one handler per forwarder, later connections share that same list, and when the last
 * connection leaves the handlers are unregistered. Both methods lock the map so that registration
 * and removal cannot interleave.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using welvanix.suite.webApi.interfaces;

namespace welvanix.suite.webApi.hubs
{
    [HubName("Notify")]
    public class NotifyHub : Hub
    {
        /// <summary>
        /// Every value in this map is the same list instance, which is why OnConnected can take any
        /// value as the shared list.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<long>> ConnectionNotifyHandlerIds = new ConcurrentDictionary<string, List<long>>();

        public override Task OnConnected()
        {
            var serviceManager = WebApiApplication.GetServiceManager();
            serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>().Info(nameof(NotifyHub), $"New connection (id = {Context.ConnectionId}) established.");

            var notifyImpl = serviceManager.GetFeature<welvanix.core.framework.interfaces.communication.INotification>();
            var _forwarders = serviceManager.GetFeature<INotifyForwarderRegistry>();
            lock (ConnectionNotifyHandlerIds)
            {
                // The forwarders broadcast to all clients, so their handlers are registered once
                // for the first connection and shared by the later ones.
                var notifyHandlerIds = ConnectionNotifyHandlerIds.Values.FirstOrDefault();
                if (notifyHandlerIds == null)
                {
                    notifyHandlerIds = new List<long>();
                    foreach (INotifyForwarder forwarder in _forwarders.GetNotifyForwarders())
                    {
                        var handlerId = forwarder.RegisterNotifyHandler(notifyImpl, this);
                        notifyHandlerIds.Add(handlerId);
                    }
                }
                // For example, connections A and then B both map to the list created for A. When A
                // leaves, B's entry remains, so nothing is unregistered.
                ConnectionNotifyHandlerIds[Context.ConnectionId] = notifyHandlerIds;
            }

            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            var serviceManager = WebApiApplication.GetServiceManager();
            serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>().Info(nameof(NotifyHub), $"Existing connection (id = {Context.ConnectionId}) closed.");

            lock (ConnectionNotifyHandlerIds)
            if (ConnectionNotifyHandlerIds.TryRemove(Context.ConnectionId, out var notifyHandlerIds) && ConnectionNotifyHandlerIds.IsEmpty)
            {
                // Each stored handler id is unregistered through INotification, and the next
                // connection to arrive registers a fresh set.
                var notifyImpl = serviceManager.GetFeature<welvanix.core.framework.interfaces.communication.INotification>();
                foreach (var handlerId in notifyHandlerIds)
                {
                    notifyImpl.UnregisterNotifyHandler(handlerId);
                }
            }

            return base.OnDisconnected(stopCalled);
        }
    }
}
