/*
 * Builds its own standalone ServiceManager with the common application services plus local,
 * console and file loggers, runs it to Run level in the constructor, and takes that manager's
 * ILogger. WriteLogEntry therefore writes entries through this separate logger stack, and Dispose
 * takes the manager to Terminate level.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.logging.local.console;
using welvanix.core.framework.services.logging.local.@file;

namespace welvanix.core.framework.services.logging.local
{
  public sealed class PanicLoggingService : IDisposable
  {
    private readonly ILogger logger;
    private readonly ServiceManager panicServiceManager;

    public PanicLoggingService()
    {
      List<IFeature> features = new List<IFeature>();
      features.AddRange((IEnumerable<IFeature>) FrameworkServiceClusters.CommonApplicationServices);
      features.Add((IFeature) new LocalLoggerService());
      features.Add((IFeature) new ConsoleLoggerService());
      features.Add((IFeature) new FileLoggerService(true, (string) null));
      this.panicServiceManager = new ServiceManager(true, features.ToArray());
      // Runs all services up to Run level before the logger is looked up.
      this.panicServiceManager.RunServices(RunLevel.Run);
      this.logger = this.panicServiceManager.GetFeature<ILogger>(true, false);
    }

    public void Dispose() => this.panicServiceManager.RunServices(RunLevel.Terminate);

    /// <summary>
    /// If no ILogger was found, the logger is null and entries are silently dropped.
    /// </summary>
    public void WriteLogEntry(LogEntryData logEntry) => this.logger?.WriteEntry(logEntry);
  }
}
