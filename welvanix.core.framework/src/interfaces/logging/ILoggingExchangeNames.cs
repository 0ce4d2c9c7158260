/*
 * Exposes one read-only string naming the exchange or exchanges for log entries.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.logging
{
    [SuppressTracing]
    public interface ILoggingExchangeNames : IFeature
    {
        string LogEntriesExchangeNames { get; }
    }
}
