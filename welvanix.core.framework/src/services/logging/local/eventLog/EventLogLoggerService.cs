#if !NETCOREAPP3_1_OR_GREATER

using System.Diagnostics;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.logging.local.eventLog
{
    public sealed class EventLogLoggerService : BaseLoggerService
    {
        [InjectedService(RunLevel.Load)] private IApplicationInfo applicationInfo;
        private EventLog eventLog;

        public override void WriteEntry(LogEntryData logEntry)
        {
            if (eventLog == null || logEntry.LogLevel >= (int) LogLevel.Debug)
                return;

            try
            {
                var logText = FormatLogEntry(logEntry);
                eventLog.WriteEntry(logText.Length > 8192 ? logText.Substring(0, 8192) : logText, logEntry.LogLevel == (int) LogLevel.Error ? EventLogEntryType.Error : (logEntry.LogLevel == (int) LogLevel.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information));
            }
            catch
            {
                eventLog = null;
            }
        }

        protected override void Load()
        {
            base.Load();

            var name = applicationInfo.ProductName;
            try
            {
                if (!EventLog.SourceExists(name))
                    EventLog.CreateEventSource(name, name);
                eventLog = new EventLog {Source = name}; 
            }
            catch
            {
                eventLog = null;
            }
        }
    }
}
#endif
