/*
 * Appends timestamped log lines to a file for the IIS host without going through the
 * ServiceManager, so failures while building the manager can still be recorded.
 */
using System;
using System.Configuration;
using System.IO;
using welvanix.core.framework.constants.logging;

namespace welvanix.suite.webApi
{
    public static class IisDiagnostic
    {
        private static readonly object Access = new object();
        private static readonly string LogFileName;

        static IisDiagnostic()
        {
            // DebugOut names a directory. If the setting is missing or empty, no file name is set
            // and LogMessage writes nothing. Otherwise the name carries the UTC time of type
            // initialization.
            string debugOut = ConfigurationManager.AppSettings["DebugOut"];
            LogFileName = null;

            if (!string.IsNullOrEmpty(debugOut))
            {
                LogFileName = Path.Combine(debugOut, $"caro-webApi_{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");
            }
        }

        public static void LogMessage(LogLevel level, string message)
        {
            if (!string.IsNullOrEmpty(LogFileName))
            {
                lock (Access)
                {
                    // The lock serializes appends within the process, and the level is
                    // left-aligned in 8 characters.
                    File.AppendAllText(LogFileName, $"[{DateTime.UtcNow:yyyyMMdd-HHmmss}|{level,-8}] {message}{Environment.NewLine}");
                }
            }
        }
    }
}
