/*
 * Collects INotifyForwarder instances in registration order and hands them out. Plugins fill it
 * while the service list is being built.
 */
using System.Collections.Generic;
using welvanix.core.framework.services;
using welvanix.suite.webApi.interfaces;

namespace welvanix.suite.webApi.services
{
    public sealed class NotifyForwarderRegistryService : Service, INotifyForwarderRegistry
    {
        private readonly List<INotifyForwarder> notifyForwarders = new List<INotifyForwarder>();

        public void RegisterNotifyForwarder(INotifyForwarder notifyForwarder)
        {
            notifyForwarders.Add(notifyForwarder);
        }

        public INotifyForwarder[] GetNotifyForwarders()
        {
            // Returns a copy, so later registrations do not change an array that was already
            // handed out.
            return notifyForwarders.ToArray();
        }
    }
}
