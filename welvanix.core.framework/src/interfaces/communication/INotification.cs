/*
 * Notifications keyed by message string: registering a typed handler returns a long id,
 * BroadcastNotify sends data under a message, and the id is used to unregister.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    [SuppressTracing]
    public interface INotification : IFeature
    {
        long RegisterNotifyHandler<T>(string message, Action<T> notifyHandler);

        void UnregisterNotifyHandler(long handlerId);

        void BroadcastNotify<T>(string message, T data);
    }
}
