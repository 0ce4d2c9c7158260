/*
 * When configuration enables it for this process, periodically writes a debug-level listing of all
 * threads known to the thread creator, grouped first by state and then by priority. Load registers
 * logThreads with the interval timer, and Exit unregisters it again.
 */
using System;
using System.Diagnostics;
using System.Text;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.threads;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;

namespace welvanix.core.framework.services.logging
{
  public sealed class ThreadLoggingService : Service
  {
    private int logIntervalElapsedHandler;
    [InjectedService(RunLevel.Load)]
    private IThreadCreator threadCreator;
    [InjectedService(RunLevel.Load)]
    private IApplicationInfo applicationInfo;
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;
    [InjectedService(RunLevel.Load)]
    private IIntervalElapsed intervalElapsed;

    protected override void Load()
    {
      base.Load();
      // The switch key ends with the service manager's name, or with the application name when
      // that is empty, for example "logging.threads.processes.Worker". It defaults to false, and
      // when false no handler is registered.
      if (!((IConfigurationHandler) this.applicationConfiguration).GetValue<bool>("logging.threads.processes." + (string.IsNullOrEmpty(this.ServiceManager.Name) ? this.applicationInfo.ApplicationName : this.ServiceManager.Name), false))
        return;
      // The interval comes from "logging.threads.intervalSeconds" and defaults to 5 seconds.
      this.logIntervalElapsedHandler = this.intervalElapsed.RegisterIntervalElapsedHandler(((IConfigurationHandler) this.applicationConfiguration).GetValue<int>("logging.threads.intervalSeconds", 5), new Action<DateTime, DateTime>(this.logThreads));
    }

    protected override void Exit()
    {
      this.intervalElapsed.UnregisterIntervalElapsedHandler(this.logIntervalElapsedHandler);
      base.Exit();
    }

    private void logThreads(DateTime lastTime, DateTime currentTime)
    {
      ThreadData[] threads = this.threadCreator.Threads;
      StringBuilder stringBuilder = new StringBuilder();
      int lastThreadState = -1;
      int lastPriority = -1;
      // A composite number orders threads by state, then priority, then thread id; for example
      // state 1, priority 2, thread 15 gives 1002015. The ordering holds only while priority and
      // thread id stay below 1000.
      Array.Sort<ThreadData>(threads, (Comparison<ThreadData>) ((t1, t2) => ((int) t1.ThreadState * 1000000 + (int) t1.Priority * 1000 + t1.ManagedThreadId).CompareTo((int) t2.ThreadState * 1000000 + (int) t2.Priority * 1000 + t2.ManagedThreadId)));
      stringBuilder.Append(string.Format("{0} thread(s) at {1}/{2}", (object) threads.Length, (object) this.ServiceManager.Name, (object) this.ServiceManager.InstanceId));
      foreach (ThreadData threadData in threads)
      {
        stringBuilder.AppendLine();
        // A new state prints a state header and resets lastPriority, so the first priority header
        // is repeated under every state group.
        if (lastThreadState != (int) threadData.ThreadState)
        {
          lastThreadState = (int) threadData.ThreadState;
          lastPriority = -1;
          stringBuilder.AppendLine(string.Format("  - State: {0}", (object) threadData.ThreadState));
        }
        if (lastPriority != (int) threadData.Priority)
        {
          lastPriority = (int) threadData.Priority;
          stringBuilder.AppendLine(string.Format("    - Priority: {0}", (object) threadData.Priority));
        }
        // Each thread line shows the managed id left-aligned to width 3, followed by the thread
        // name.
        stringBuilder.Append(string.Format("      {0,-3}: {1}", (object) threadData.ManagedThreadId, (object) threadData.Name));
      }
      this.LogDebug(stringBuilder.ToString());
    }
  }
}
