/*
 * Exposes an array of LogEntryData through the read-only UnhandledLogEntries property.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.logging
{
    [SuppressTracing]
    public interface IUnhandledLogEntriesCollector : IFeature
    {
        LogEntryData[] UnhandledLogEntries { get; }
    }
}
