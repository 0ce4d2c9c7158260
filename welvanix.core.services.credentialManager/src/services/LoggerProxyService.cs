/*
 * Implements ILogger by passing every call on to the logger exposed by the injected IProxy. Each
 * call checks both proxy and its Logger for null, so messages are dropped while either is missing.
 * Any exception thrown by the target logger is caught and discarded, so logging never fails the
 * caller.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using welvanix.core.services.credentialManager.interfaces;

namespace welvanix.core.services.credentialManager.services {
  [SuppressTracing]
  public sealed class LoggerProxyService : Service, ILogger {
    /// <summary>
    /// Set at RunLevel.Load. Calls made before then see null and do nothing.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IProxy proxy;

    public void Error(string sourceName, string message) {
      try {
        proxy?.Logger?.Error(sourceName, message);
      } catch { }
    }

    public void Warning(string sourceName, string message) {
      try {
        proxy?.Logger?.Warning(sourceName, message);
      } catch { }
    }

    public void Info(string sourceName, string message) {
      try {
        proxy?.Logger?.Info(sourceName, message);
      } catch { }
    }

    public void Debug(string sourceName, string message) {
      try {
        proxy?.Logger?.Debug(sourceName, message);
      } catch { }
    }

    public void Trace(string sourceName, string message) {
      try {
        proxy?.Logger?.Trace(sourceName, message);
      } catch { }
    }

    public void WriteEntry(LogEntryData logEntry) {
      try {
        proxy?.Logger?.WriteEntry(logEntry);
      } catch { }
    }
  }
}
