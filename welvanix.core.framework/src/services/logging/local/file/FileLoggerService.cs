/*
 * Appends formatted log entries to a file in the machine log directory. The file is renamed into a
 * timestamped history file at startup and whenever the tracked size reaches the limit, and the
 * oldest history files beyond a configured count are deleted. Load must run first: it reads the
 * configuration, builds the file name, rotates any leftover file, trims the history and writes a
 * start banner. WriteEntry then appends under the shared fileAccess lock and tracks the size.
 */
using System;
using System.IO;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.services.io;

namespace welvanix.core.framework.services.logging.local.file
{
    public sealed class FileLoggerService : BaseLoggerService
    {
        private readonly bool appendPid;
        private readonly string nameExtension;
        private readonly object fileAccess = new object();
        private string logDirectoryName;
        /// <summary>
        /// When logging is disabled, Load returns early and logFileName stays null, so WriteEntry
        /// returns at its first check.
        /// </summary>
        private bool logEnabled;
        private long logFileMaxSize;
        private string logFileName;
        /// <summary>
        /// Counts characters of the entries written since Load or the last rotation, not bytes on
        /// disk; the banners are not counted.
        /// </summary>
        private long logFileSize;
        private int maxHistoryLength;

        [InjectedService(RunLevel.Load)] private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)] private IFileSystem fileSystem;

        [InjectedService(RunLevel.Load)] private readonly IEnvironment environment;
        [InjectedService(RunLevel.Load)] private readonly IApplicationPath applicationPathService;
        [InjectedService(RunLevel.Load)] private IApplicationInfo applicationInfo;

        public FileLoggerService(bool appendPid = false, string nameExtension = null)
        {
            this.appendPid = appendPid;
            this.nameExtension = nameExtension;
        }

        protected override void Load()
        {
            base.Load();

            logEnabled = applicationConfiguration.GetValue("logging.fileSystem.enabled", true);
            if (!logEnabled)
                return;
            
            if (applicationConfiguration.GetValue("logging.fileSystem.useNativeFileSystem", true))
                fileSystem = new FileSystemService();

            // The configured name is the base name, with the application id as a fallback, and
            // nameExtension is appended. Example: application id "svc" with nameExtension
            // "-worker" gives "svc-worker".
            var fileExtension = applicationConfiguration.GetValue("logging.fileSystem.fileName", string.Empty);
            if (string.IsNullOrEmpty(fileExtension))
                fileExtension = applicationInfo.ApplicationId;
            if (!string.IsNullOrEmpty(nameExtension))
                fileExtension += nameExtension;

            logDirectoryName = applicationPathService.MachineLogPath;
            // Without appendPid the file is "svc.log". With it, the file is "svc_{17-digit UTC
            // time}.{processId}-{instanceId}.log", so concurrent processes write to separate
            // files.
            logFileName = Path.Combine(logDirectoryName, fileExtension + (appendPid ? $"_{getTime(currentTime.GetCurrentUtcTime())}.{environment.ProcessId}-{ServiceManager.InstanceId}" : string.Empty) + ".log");
            // The default limit is 10,485,760, compared against the character count in
            // logFileSize.
            logFileMaxSize = applicationConfiguration.GetValue("logging.fileSystem.maxFileSize", 10 * 1024 * 1024);
            maxHistoryLength = applicationConfiguration.GetValue("logging.fileSystem.maxHistoryLength", 50);

            // A directory that was just created has no old file to move; otherwise the previous
            // run's file is renamed into history before the new one starts.
            if (!fileSystem.DirectoryExists(logDirectoryName))
                fileSystem.CreateDirectory(logDirectoryName, true);
            else
            {
                if (fileSystem.FileExists(logFileName))
                    moveLogToHistory();
            }

            shrinkLogHistory(fileExtension);

            lock (fileAccess)
                fileSystem.AppendAllText(logFileName, GetStartLog() + Environment.NewLine);
        }

        public override void WriteEntry(LogEntryData logEntry)
        {
            if (!logEnabled || string.IsNullOrEmpty(logFileName))
                return;

            var logText = $"{FormatLogEntry(logEntry)}{Environment.NewLine}";

            lock (fileAccess)
            {
                // Rotation happens on the first entry that arrives after the limit is reached, so
                // a file can exceed the limit by one entry. The old file gets a closing banner, is
                // renamed, and the new file starts with the continue banner and then this entry.
                // Append failures are swallowed so callers never see them.
                if (logFileMaxSize <= logFileSize)
                {
                    try
                    {
                        fileSystem.AppendAllText(logFileName, "###########################################################################################################" + Environment.NewLine + "## Maximum log file size reached: move current file to history and continue with a new file!" + Environment.NewLine + "###########################################################################################################" + Environment.NewLine);
                    }
                    catch (Exception) { /* Ignored. */ }
                    moveLogToHistory();
                    logFileSize = 0;
                    try
                    {
                        fileSystem.AppendAllText(logFileName, GetContinueLog() + Environment.NewLine + logText);
                        logFileSize += logText.Length;
                    }
                    catch (Exception) { /* Ignored. */ }
                }
                else
                {
                    try
                    {
                        fileSystem.AppendAllText(logFileName, logText);
                        logFileSize += logText.Length;
                    }
                    catch (Exception) { /* Ignored. */ }
                }
            }

        }
        private void moveLogToHistory()
        {
            // Monitor locks are reentrant, so calling this from within WriteEntry's lock on the
            // same object does not deadlock.
            lock (fileAccess)
            {
                var modifyDateTime = fileSystem.GetLastModifyTime(logFileName);
                // Example: "svc.log" becomes "svc_{yyyyMMddHHmmssfff of its last-modified
                // time}.log" in the same directory.
                fileSystem.FileRename(logFileName, $"{Path.Combine(logDirectoryName, Path.GetFileNameWithoutExtension(logFileName))}_{getTime(modifyDateTime)}{Path.GetExtension(logFileName)}");
            }
        }
        private string getTime(DateTime time)
        {
            // Produces 17 zero-padded digits, so names that share a prefix sort in time order,
            // which the Array.Sort in shrinkLogHistory relies on.
            return $"{time.Year,4:D4}{time.Month,2:D2}{time.Day,2:D2}{time.Hour,2:D2}{time.Minute,2:D2}{time.Second,2:D2}{time.Millisecond,3:D3}";
        }

        private void shrinkLogHistory(string fileName)
        {
            lock (fileAccess)
            {
                var files = fileSystem.GetFiles(logDirectoryName, $"{Path.GetFileNameWithoutExtension(fileName)}_*{(appendPid ? ".*-*" : string.Empty)}.log", SearchOption.TopDirectoryOnly);
                // Keeps the newest maxHistoryLength files. Example: 53 matches with a limit of 50
                // are sorted, and the first 3, the oldest, are deleted.
                if (files.Length <= maxHistoryLength)
                    return;
                Array.Sort(files);

                for (var i = 0; i < files.Length - maxHistoryLength; i++)
                {
                    try
                    {
                        fileSystem.FileDelete(files[i]);
                    }
                    catch (Exception exception)
                    {
                        // A failed delete is logged at debug level and the loop moves on to the
                        // next file.
                        LogDebug(exception.ToString());
                    }
                }
            }
        }
    }
}
