/*
 * Forwards each log entry to the message bus, publishing it to the configured log-entries exchange
 * tagged with the name of its level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.logging;
using LogLevel = welvanix.core.framework.constants.logging.LogLevel;

namespace welvanix.core.framework.services.logging.local.bus
{
    public sealed class BusPublishingLoggerService : BaseLoggerService
    {
        /// <summary>
        /// Maps each LogLevel's integer value to its name, because LogEntryData carries the level
        /// as an int; a value outside the enum makes the lookup throw KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<int, string> logLevelNames = Enum.GetValues(typeof(LogLevel)).OfType<LogLevel>().ToDictionary(logLevel => (int) logLevel, logLevel => logLevel.ToString());

        [InjectedService(RunLevel.Load)] private IMessageBus messageBus;
        [InjectedService(RunLevel.Load)] private ILoggingExchangeNames loggingExchangeNames;

        public override void WriteEntry(LogEntryData logEntry)
        {
            // While messageBus is null, before Load runs, the null-conditional skips the whole
            // call, including the argument lookups.
            messageBus?.Publish(loggingExchangeNames.LogEntriesExchangeNames, logEntry, logLevelNames[logEntry.LogLevel]);
        }

        protected override void Load()
        {
            base.Load();
            messageBus = GetDependentService<IMessageBus>();
            loggingExchangeNames = GetDependentService<ILoggingExchangeNames>();
        }
    }
}
