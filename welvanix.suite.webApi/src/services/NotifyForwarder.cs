/*
 * Base class for forwarders that relay one notification message to all SignalR clients. A subclass
 * supplies the message name and the hub call, and RegisterNotifyHandler subscribes a handler typed
 * to TNotifyData.
 */
using Microsoft.AspNet.SignalR;
using welvanix.core.framework.interfaces.communication;
using welvanix.suite.webApi.interfaces;

namespace welvanix.suite.webApi.services
{
    public abstract class NotifyForwarder<TNotifyData> : INotifyForwarder
    {
        private Hub hub;

        protected abstract string NotifyMessage { get; }

        protected abstract void Forward(Hub hub, TNotifyData notifyData);

        public long RegisterNotifyHandler(INotification notification, Hub hub)
        {
            // The handler reads this.hub when a notification arrives, so registering again with
            // another hub redirects every earlier handler of this instance to the newest hub.
            this.hub = hub;
            return notification.RegisterNotifyHandler<TNotifyData>(NotifyMessage, notifyData => { Forward(this.hub, notifyData); });
        }
    }
}
