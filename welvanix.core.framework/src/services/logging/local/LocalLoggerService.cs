/*
 * Central ILogger for one service manager. The five level methods build a LogEntryData stamped
 * with host, process, thread, account and run-level data, and hand it to the inherited LogEntry
 * method. WriteEntry filters by the configured maximum level and passes the entry to every
 * ILocalLogger collected at Load. Until Load has finished, entries are not passed on; they are
 * stamped straight from the process environment and kept in a list that UnhandledLogEntries
 * exposes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.logging.local
{
  public sealed class LocalLoggerService : Service, ILogger, IFeature, IUnhandledLogEntriesCollector
  {
    private int appDomainId;
    private string hostName;
    private bool isLoaded;
    private ILocalLogger[] loggerServices;
    /// <summary>
    /// Shared by all threads and advanced only with Interlocked, so message ids are unique; the
    /// first entry gets id 1.
    /// </summary>
    private long nextMessageId;
    private int processId;
    private string processName;
    private int serviceManagerInstanceId;
    [InjectedService(RunLevel.Load)]
    private ICurrentTime currentTime;
    [InjectedService(RunLevel.Load)]
    private IEnvironment environment;
    [InjectedService(RunLevel.Load)]
    private IApplicationInfo applicationInfo;
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;
    /// <summary>
    /// Also serves as the lock object for every access to itself.
    /// </summary>
    private readonly List<LogEntryData> unhandledLogEntries = new List<LogEntryData>();

    /// <summary>
    /// Levels are numbered 0 Error, 1 Warning, 2 Info, 3 Debug and 4 Trace; a null entry means it
    /// was buffered because Load has not finished.
    /// </summary>
    public void Error(string sourceName, string message)
    {
      LogEntryData logEntryData = this.createLogEntry(sourceName, 0, message);
      if (logEntryData == null)
        return;
      this.LogEntry(logEntryData);
    }

    public void Warning(string sourceName, string message)
    {
      LogEntryData logEntryData = this.createLogEntry(sourceName, 1, message);
      if (logEntryData == null)
        return;
      this.LogEntry(logEntryData);
    }

    public void Info(string sourceName, string message)
    {
      LogEntryData logEntryData = this.createLogEntry(sourceName, 2, message);
      if (logEntryData == null)
        return;
      this.LogEntry(logEntryData);
    }

    public void Debug(string sourceName, string message)
    {
      LogEntryData logEntryData = this.createLogEntry(sourceName, 3, message);
      if (logEntryData == null)
        return;
      this.LogEntry(logEntryData);
    }

    public void Trace(string sourceName, string message)
    {
      LogEntryData logEntryData = this.createLogEntry(sourceName, 4, message);
      if (logEntryData == null)
        return;
      this.LogEntry(logEntryData);
    }

    public void WriteEntry(LogEntryData logEntry)
    {
      // Entries whose level number is above the maximum are dropped. The maximum is read on every
      // call and defaults to 3 under unit testing and to 2 otherwise; with 2, Error, Warning and
      // Info pass, while Debug and Trace are dropped.
      if (logEntry.LogLevel > ((IConfigurationHandler) this.applicationConfiguration).GetValue<int>("logging.maxLogLevel", Diagnostic.IsUnitTesting ? 3 : 2))
        return;
      foreach (ILocalLogger loggerService in this.loggerServices)
      {
        try
        {
          // Exceptions from a sink are swallowed, so one failing sink does not stop the others
          // from receiving the entry.
          loggerService.WriteEntry(logEntry);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads keep
    /// adding entries.
    /// </summary>
    public LogEntryData[] UnhandledLogEntries
    {
      get
      {
        lock (this.unhandledLogEntries)
          return this.unhandledLogEntries.ToArray();
      }
    }

    protected override void Load()
    {
      base.Load();
      this.hostName = this.environment.HostName;
      this.processName = string.IsNullOrEmpty(this.ServiceManager.Name) ? this.applicationInfo.ApplicationName : this.ServiceManager.Name;
      this.processId = this.environment.ProcessId;
      this.appDomainId = this.environment.AppDomainId;
      this.serviceManagerInstanceId = this.ServiceManager.InstanceId;
      // The sink list is captured once here; sinks registered later are not picked up.
      this.loggerServices = this.ServiceManager.GetServices<ILocalLogger>(false);
      // Set after all cached fields are filled, because createLogEntry reads those fields once
      // this flag is true.
      this.isLoaded = true;
    }

    private LogEntryData createLogEntry(string sourceName, int logLevel, string message)
    {
      // The id is taken before the loaded check, so buffered and forwarded entries share one
      // increasing sequence.
      long num = Interlocked.Increment(ref this.nextMessageId);
      // Before Load, the cached fields and injected services are not yet set, so the values come
      // directly from Environment, Process and AppDomain.
      if (!this.isLoaded)
      {
        lock (this.unhandledLogEntries)
        {
          this.unhandledLogEntries.Add(new LogEntryData()
          {
            Time = DateTime.UtcNow,
            MessageId = num,
            HostName = Environment.MachineName,
            ProcessName = Process.GetCurrentProcess().ProcessName,
            ProcessId = Process.GetCurrentProcess().Id,
            ThreadId = Thread.CurrentThread.ManagedThreadId,
            AppDomainId = AppDomain.CurrentDomain.Id,
            ServiceManagerId = this.serviceManagerInstanceId,
            AccountName = Environment.UserDomainName + "/" + Environment.UserName,
            RunLevel = (int) this.ServiceManager.CurrentRunLevel,
            Source = sourceName,
            LogLevel = logLevel,
            Message = message
          });
        }
        // Returning null makes the level methods skip LogEntry.
        return (LogEntryData) null;
      }
      // Uses the cached process data and the injected time source; only the thread id, account and
      // run level are read fresh on each call.
      return new LogEntryData()
      {
        Time = this.currentTime.GetCurrentUtcTime(),
        MessageId = num,
        HostName = this.hostName,
        ProcessName = this.processName,
        ProcessId = this.processId,
        ThreadId = Thread.CurrentThread.ManagedThreadId,
        AppDomainId = this.appDomainId,
        ServiceManagerId = this.serviceManagerInstanceId,
        AccountName = this.environment.UserDomainName + "/" + this.environment.UserName,
        RunLevel = (int) this.ServiceManager.CurrentRunLevel,
        Source = sourceName,
        LogLevel = logLevel,
        Message = message
      };
    }
  }
}
