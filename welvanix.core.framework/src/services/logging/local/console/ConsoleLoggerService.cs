/*
 * Writes each formatted log entry to the injected console, with foreground and background colours
 * chosen from the entry's level.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.environment;
using LogLevel = welvanix.core.framework.constants.logging.LogLevel;

namespace welvanix.core.framework.services.logging.local.console
{
    public sealed class ConsoleLoggerService : BaseLoggerService
    {
        /// <summary>
        /// A level missing from either map makes the lookup in WriteEntry throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<LogLevel, ConsoleColor> backColors = new Dictionary<LogLevel, ConsoleColor>
        {
            {LogLevel.Error, ConsoleColor.Red},
            {LogLevel.Warning, ConsoleColor.Yellow},
            {LogLevel.Info, ConsoleColor.Blue},
            {LogLevel.Debug, ConsoleColor.Black}
        };

        private readonly Dictionary<LogLevel, ConsoleColor> foreColors = new Dictionary<LogLevel, ConsoleColor>
        {
            {LogLevel.Error, ConsoleColor.White},
            {LogLevel.Warning, ConsoleColor.Black},
            {LogLevel.Info, ConsoleColor.White},
            {LogLevel.Debug, ConsoleColor.Gray}
        };

        [InjectedService(RunLevel.Load)] private IConsole console;

        public override void WriteEntry(LogEntryData logEntry)
        {
            // If no console is injected, nothing is written and FormatLogEntry is not evaluated.
            console?.WriteLine(foreColors[(LogLevel) logEntry.LogLevel], backColors[(LogLevel) logEntry.LogLevel], FormatLogEntry(logEntry));
        }
    }
}
