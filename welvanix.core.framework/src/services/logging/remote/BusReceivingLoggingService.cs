/*
 * Receives log entries published on the message bus under the logging exchange name, subscribing
 * with every LogLevel name. Entries are buffered in a list sorted by timestamp and passed to the
 * inherited LogEntry only after they are at least secondsToWait old, so entries from several
 * senders come out in time order. Each new arrival and a one-second timer both flush the entries
 * that are old enough. Deactivate sets the wait to zero and stops receiving, and Exit flushes
 * whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.logging;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.timer;

namespace welvanix.core.framework.services.logging.remote
{
  public sealed class BusReceivingLoggingService : Service
  {
    /// <summary>
    /// Keys are "ticks_messageId_counter"; the ordinal string order follows time while tick values
    /// have the same number of digits, and the local counter keeps keys unique. For example, an
    /// entry with MessageId 17 received fourth ends in "_17_3".
    /// </summary>
    private readonly SortedList<string, LogEntryData> logEntries = new SortedList<string, LogEntryData>();
    private int consumerId;
    private long nextMessageId;
    private int intervalElapsedHandlerId;
    /// <summary>
    /// Minimum age an entry must reach before release: one second normally, zero after Deactivate,
    /// so that remaining entries are released at once.
    /// </summary>
    private int secondsToWait = 1;
    [InjectedService(RunLevel.Load)]
    private IMessageBus messageBus;
    [InjectedService(RunLevel.Load)]
    private ILoggingExchangeNames loggingExchangeNames;
    [InjectedService(RunLevel.Load)]
    private ICurrentTime currentTime;
    [InjectedService(RunLevel.Load)]
    private IIntervalElapsed intervalElapsed;

    protected override void Load()
    {
      base.Load();
      this.consumerId = this.messageBus.Subscribe<LogEntryData>(this.loggingExchangeNames.LogEntriesExchangeNames, new Action<LogEntryData>(this.onLogEntryReceived), false, true, Enum.GetNames(typeof (LogLevel)));
      // Calls flushLogEntries every second, so entries are released even when no new ones arrive.
      this.intervalElapsedHandlerId = this.intervalElapsed.RegisterIntervalElapsedHandler(1, new Action<DateTime, DateTime>(this.flushLogEntries));
    }

    protected override void Deactivate()
    {
      this.secondsToWait = 0;
      this.messageBus.Unsubscribe(this.consumerId, this.loggingExchangeNames.LogEntriesExchangeNames, Enum.GetNames(typeof (LogLevel)));
      this.intervalElapsed.UnregisterIntervalElapsedHandler(this.intervalElapsedHandlerId);
      base.Deactivate();
    }

    protected override void Exit()
    {
      // Passing DateTime.MaxValue as now makes every buffered entry old enough, so the buffer is
      // emptied before exit.
      this.flushLogEntries(DateTime.MinValue, DateTime.MaxValue);
      base.Exit();
    }

    private void onLogEntryReceived(LogEntryData logEntry)
    {
      lock (this.logEntries)
      {
        this.logEntries.Add(string.Format("{0}_{1}_{2}", logEntry.Time.Ticks, logEntry.MessageId, this.nextMessageId++), logEntry);
        DateTime now = this.currentTime.GetCurrentUtcTime();
        // Called while the lock is already held; Monitor locks are reentrant on the same thread,
        // so the nested lock in flushLogEntries does not block.
        this.flushLogEntries(DateTime.MinValue, now);
      }
    }

    private void flushLogEntries(DateTime lastIntervalTime, DateTime now)
    {
      lock (this.logEntries)
      {
        while (this.logEntries.Count > 0)
        {
          LogEntryData logEntry = this.logEntries.First<KeyValuePair<string, LogEntryData>>().Value;
          // Stops at the first entry that is too young, because the later keys are normally
          // younger too. For example, with a wait of 1 second, an entry stamped 0.4 seconds before
          // now stays buffered, together with everything after it.
          if (logEntry != null && now.Subtract(logEntry.Time) >= TimeSpan.FromSeconds((double) this.secondsToWait))
          {
            this.logEntries.RemoveAt(0);
            this.LogEntry(logEntry);
          }
          else
            break;
        }
      }
    }
  }
}
