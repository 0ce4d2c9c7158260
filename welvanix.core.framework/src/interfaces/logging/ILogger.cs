/*
 * Feature contract for logging by level, from Error to Trace, each with a source name and a
 * message, plus writing a complete LogEntryData.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.logging
{
    [SuppressTracing]
    public interface ILogger : IFeature
    {
        void Error(string sourceName, string message);
        
        void Warning(string sourceName, string message);

        void Info(string sourceName, string message);
        
        void Debug(string sourceName, string message);
        
        void Trace(string sourceName, string message);
        
        void WriteEntry(LogEntryData logEntry);
    }
}
