/*
 * Writes a LogEntryData; unlike ILogger, it also implements IMultiInstanceFeature and has no
 * level-specific methods.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.logging
{
    [SuppressTracing]
    public interface ILocalLogger : IMultiInstanceFeature, IFeature
    {
        void WriteEntry(LogEntryData logEntry);
    }
}
