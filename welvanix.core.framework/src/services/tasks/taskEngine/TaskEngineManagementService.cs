/*
 * Starts and stops task engine hosts so that the number registered on this host matches a
 * configured count. SetTaskEngineCount stores the count and reconciles at once; a one-second timer
 * repeats reconciliation at most every 60 seconds. A start creates a host through the subclass,
 * records it in allEngines and waits for the engine's "started" notification, which moves it into
 * engineHosts under its program id and wakes the waiting starter. A stop broadcasts a stop request
 * and waits for the exit or a "stopped" acknowledgement, killing the host if neither comes. The
 * subclass decides how hosts are created, identified, awaited and killed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.threads;


namespace welvanix.core.framework.services.tasks.taskEngine
{
	public abstract class TaskEngineManagementService<TEngineHost> : Service, ITaskEngineManagement, IFeature
	{
		/// <summary>
		/// Guards configuredTaskEngineCount and lastEngineCountCheck, so count changes and
		/// reconciliation run one at a time.
		/// </summary>
		private readonly object access = new object();
		/// <summary>
		/// Hosts created here, keyed by host id, including hosts whose engine has not yet
		/// registered; the started handler finds hosts here.
		/// </summary>
		private readonly ConcurrentDictionary<int, TEngineHost> allEngines = new ConcurrentDictionary<int, TEngineHost>();
		/// <summary>
		/// Per program id, set by the "stopped" notification while shutdownTaskEngine waits for it.
		/// </summary>
		private readonly ConcurrentDictionary<string, AutoResetEvent> engineExitAcknowledgeEvents = new ConcurrentDictionary<string, AutoResetEvent>();
		/// <summary>
		/// Registered engines keyed by program id; its size is the current engine count.
		/// </summary>
		private readonly ConcurrentDictionary<string, EngineHostEntry> engineHosts = new ConcurrentDictionary<string, EngineHostEntry>();
		/// <summary>
		/// Per host id, signalled by the "started" handler to wake the startTaskEngine call waiting
		/// for that host.
		/// </summary>
		private readonly ConcurrentDictionary<int, AutoResetEvent> engineRegisterEvents = new ConcurrentDictionary<int, AutoResetEvent>();
		private int configuredTaskEngineCount;
		private int engineCountIntervalElapsedId;
		private DateTime lastEngineCountCheck = DateTime.MinValue;

		[InjectedService(RunLevel.Activate)] private IThreadPool threadPool;
		[InjectedService(RunLevel.Activate)] private INotification notification;
		[InjectedService(RunLevel.Activate)] protected IEnvironment environment;
		[InjectedService(RunLevel.Activate)] protected IIntervalElapsed intervalElapsed;
		[InjectedService(RunLevel.Activate)] protected ICurrentTime currentTime;


		/// <summary>
		/// Hosts still waiting for registration are not counted.
		/// </summary>
		public int CurrentTaskEngineCount
		{
			get { return engineHosts.Count; }
		}

		public bool CheckForTerminatedTaskEngines()
		{
			bool engineHasTerminated = false;
			// Keys are copied first so entries removed during the loop, here or by other threads,
			// cause no enumeration error.
			foreach (string taskEngineHostId in engineHosts.Keys.ToArray())
			{
				if (engineHosts.TryGetValue(taskEngineHostId, out var engine))
				{
					if (HasEngineHostExited(engine.EngineHost))
					{
						engineHasTerminated = true;
						removeTaskEngine(taskEngineHostId);
					}
				}
			}
			return engineHasTerminated;
		}

		public void SetTaskEngineCount(int taskEngineCount)
		{
			lock (access)
			{
				// Checked inside the lock before any state changes; 0 to 1024 inclusive is
				// accepted.
				if ((taskEngineCount < 0) || (taskEngineCount > 1024))
				{
					throw new ArgumentOutOfRangeException(nameof(taskEngineCount));
				}
				if (configuredTaskEngineCount == taskEngineCount)
				{
					return;
				}

				configuredTaskEngineCount = taskEngineCount;
				// Clearing the timestamp lets the call below pass the 60-second throttle. The
				// nested lock there is reentrant on this thread.
				lastEngineCountCheck = DateTime.MinValue;
				engineCountIntervalElapsed(DateTime.MinValue, currentTime.GetCurrentUtcTime());
			}
		}

		protected override void Activate()
		{
			base.Activate();

			engineCountIntervalElapsedId = intervalElapsed.RegisterIntervalElapsedHandler(1,
				engineCountIntervalElapsed);

			notification.RegisterNotifyHandler<TaskEngineRegistryEntryData>("welvanix.tasks.taskEngineStarted", entry =>
			{
				// Start and stop notifications arrive for every host; only engines of this host
				// are handled.
				if (entry.HostName.Equals(environment.HostName, StringComparison.OrdinalIgnoreCase))
				{
					onTaskEngineRegistered(entry, 0);
				}
			});

			notification.RegisterNotifyHandler<TaskEngineRegistryEntryData>("welvanix.tasks.taskEngineStopped", entry =>
			{
				if (entry.HostName.Equals(environment.HostName, StringComparison.OrdinalIgnoreCase))
				{
					onTaskEngineTerminated(entry);
				}
			});
		}

		protected override void Deactivate()
		{
			// The timer is removed and the count zeroed under the lock before stopping engines, so
			// starters that finish later see 0 and stop their own engine.
			intervalElapsed.UnregisterIntervalElapsedHandler(engineCountIntervalElapsedId);

			string[] engines;
			lock (access)
			{
				configuredTaskEngineCount = 0;
				engines = engineHosts.Keys.ToArray();
			}
			foreach (string engine in engines)
			{
				shutdownTaskEngine(engine);
			}

			base.Deactivate();
		}

		private void engineCountIntervalElapsed(DateTime lastIntervalTime, DateTime now)
		{
			lock (access)
			{
				// Throttle: with the last check at time t, a tick at t+59 s returns here and a
				// tick at t+60 s reconciles.
				if (now.Subtract(lastEngineCountCheck).TotalSeconds < 60)
				{
					return;
				}

				// For example, configured 4 with 1 registered gives +3 and three starts;
				// configured 1 with 3 registered gives -2 and two stops.
				int engineCountDelta = configuredTaskEngineCount - engineHosts.Count;
				if (engineCountDelta != 0)
				{
					if (engineCountDelta > 0)
					{
						// Starts can each wait up to 300 seconds, so they run queued, outside the
						// lock.
						threadPool.QueueUserWorkItem<int>(deltaRefCount =>
						{
							bool startFailed = false;
							List<int> items = new List<int>();
							for (int i = 0; i < deltaRefCount; i++)
							{
								items.Add(i);
							}
							// Parallelism is min(delta, 2 × processors); a delta of 20 on 4
							// processors runs 8 starts at a time.
							threadPool.ForEach<int, object>(items, (item, param) =>
							{
								try
								{
									startTaskEngine();
								}
								catch
								{
									startFailed = true;
								}
							}, null, ThreadPoolService.Priority.ForEachSeparate, Math.Min(items.Count, Environment.ProcessorCount * 2));
							if (startFailed)
							{
								lock (access)
								{
									// Backdating by two minutes makes the next tick pass the
									// 60-second throttle, so failed starts are retried within
									// about a second.
									lastEngineCountCheck = currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromMinutes(2));
								}
							}
						}, engineCountDelta, ThreadPoolService.Priority.Normal);
					}
					else  // engineCountDelta < 0
					{
						threadPool.QueueUserWorkItem<int>(deltaRefCount =>
						{
							// The negated delta is the number to stop; Take picks the first keys
							// in dictionary order, not particular engines.
							string[] stoppingEngines = engineHosts.Keys.Take(-deltaRefCount).ToArray();
							threadPool.ForEach<string, object>(stoppingEngines, (item, param) =>
							{
								if (!shutdownTaskEngine(item))
								{
									LogError("Failed to shutdown TaskEngine " + item);
								}
							}, null, ThreadPoolService.Priority.ForEachSeparate, Math.Min(stoppingEngines.Length, Environment.ProcessorCount * 2));
						}, engineCountDelta, ThreadPoolService.Priority.Normal);
					}
				}
				// Stamped even when nothing changed, so the next reconciliation waits another 60
				// seconds.
				lastEngineCountCheck = now;
			}
		}

		private void onTaskEngineRegistered(TaskEngineRegistryEntryData entry, int counter)
		{
			int engineHostId = GetEngineHostId(entry);
			if (!allEngines.TryGetValue(GetEngineHostId(entry), out TEngineHost engineHost))
			{
				// About 1000 retries 20 ms apart give the starter at least 20 seconds to record
				// the host before this gives up.
				if (counter < 1000)
				{
					// Might be possible the task engine was started in another process and calls us directly after its registration process
					// has finished: In this case we need to repeat this notification handler until the engine host is registered, but do
					// not utilize the event mechanism of this task engine notification handler.
					threadPool.QueueUserWorkItem<object>(data =>
					{
						Thread.Sleep(20);
						onTaskEngineRegistered(entry, counter + 1);
					}, null, ThreadPoolService.Priority.Normal);
					return;
				}
				LogError($"onTaskEngineRegistered: Engine Host {GetEngineHostId(entry)} not registered!");
				return;
			}

			// Registration is keyed by program id; a repeated notification replaces the earlier
			// entry.
			engineHosts[entry.ProgramId] = new EngineHostEntry { EngineHost = engineHost, Entry = entry };

			if (!engineRegisterEvents.ContainsKey(engineHostId))
			{
				Thread.Sleep(100);
			}
			try
			{
				// The indexer throws when no starter is waiting for this host id, for example
				// after its 300-second wait timed out; the engine is then dropped and its host
				// killed.
				engineRegisterEvents[engineHostId].Set();
			}
			catch
			{
				LogError($"No registered event for engine host id = {engineHostId}");
				engineHosts.TryRemove(entry.ProgramId, out var engine);
				KillEngineHost(engineHost);
			}
		}

		private void startTaskEngine()
		{
			Stopwatch sw = new Stopwatch();
			sw.Start();

			// The event is disposed when the start ends, so its registry entry is removed on both
			// the success and timeout paths before that.
			using (AutoResetEvent startTaskEngineEvent = new AutoResetEvent(false))
			{
				TEngineHost engineHost = default(TEngineHost);
				try
				{
					engineHost = CreateEngineHost();
				}
				catch (Exception e)
				{
					LogError(e.ToString());
				}
				if (engineHost == null)
				{
					LogError("Failed to start new TaskEngine host");
					// Thrown so the parallel loop in engineCountIntervalElapsed records the
					// failure.
					throw new TaskEngineException("Failed to start new TaskEngine host");
				}

				int engineHostId = GetEngineHostId(engineHost);

				// The event is stored before the host, so a "started" handler that finds the host
				// also finds the event.
				engineRegisterEvents[engineHostId] = startTaskEngineEvent;
				allEngines[engineHostId] = engineHost;

				LogDebug($"Waiting for task engine registration with id = {engineHostId}");
				// 300000 ms is five minutes.
				if (!startTaskEngineEvent.WaitOne(300000))
				{
					allEngines.TryRemove(engineHostId, out var _);
					engineRegisterEvents.TryRemove(engineHostId, out var _);
					KillEngineHost(engineHost);
					LogError($"Failed to register new TaskEngine host with id = {engineHostId}");
					throw new Exception("Failed to register new TaskEngine host");
				}

				engineRegisterEvents.TryRemove(engineHostId, out var __);

				// A host that registers after Deactivate has taken its snapshot is stopped here.
				string lateEngine = null;
				lock (access)
				{
					if (configuredTaskEngineCount == 0)
					{
						lateEngine = engineHosts.Where(h => GetEngineHostId(h.Value.EngineHost) == engineHostId).Select(h => h.Key).FirstOrDefault();
					}
				}
				if (lateEngine != null)
				{
					shutdownTaskEngine(lateEngine);
					return;
				}

				sw.Stop();
				LogDebug($"engine host (id = {engineHostId} started (start time = {sw.Elapsed}). {engineHosts.Count} task engines currently registered.");
			}
		}

		/// <summary>
		/// Returns whether the host has exited at the end, or false for an unknown id. The host
		/// gets up to 5 s to exit, then 5 s more for an acknowledgement, then is killed.
		/// </summary>
		private bool shutdownTaskEngine(string taskEngineHostId)
		{
			if (!engineHosts.TryGetValue(taskEngineHostId, out EngineHostEntry entry))
			{
				LogDebug("shutdownTaskEngine: Unknown task engine id " + taskEngineHostId);
				return false;
			}

			using (AutoResetEvent confirmEvent = new AutoResetEvent(false))
			{
				// Stored before the broadcast so an acknowledgement that arrives at once is not
				// missed.
				engineExitAcknowledgeEvents[taskEngineHostId] = confirmEvent;
				try
				{
					notification.BroadcastNotify("welvanix.tasks.taskEngineStop", entry.Entry);
					if (!WaitForEngineHostExit(entry.EngineHost, 5000)) // Let the system (task engine) to shutdown
					{
						if (!confirmEvent.WaitOne(TimeSpan.FromSeconds(5))) // Check if acknowledged all the way
						{
							if (!HasEngineHostExited(entry.EngineHost)) // Check if engine host actually exited
							{
								LogDebug("Task Engine Host " + taskEngineHostId + " did not shutdown within given time. Force killing host");
								try
								{
									KillEngineHost(entry.EngineHost);
									LogDebug("Task Engine Host " + taskEngineHostId + " killed!");
								}
								catch (Exception e)
								{
									LogDebug($"Failed to kill Task Engine Host {taskEngineHostId}: {e}");
								}
							}
						}
					}
				}
				catch (Exception e)
				{
					LogError(e.ToString());
				}
				// Runs even after errors above; removal kills the host again if it is still
				// running.
				removeTaskEngine(taskEngineHostId);

				engineExitAcknowledgeEvents.TryRemove(taskEngineHostId, out var _);
			}

			return HasEngineHostExited(entry.EngineHost);
		}

		private void onTaskEngineTerminated(TaskEngineRegistryEntryData entry)
		{
			// TryRemove hands the event to exactly one caller, so it is set at most once.
			if (engineExitAcknowledgeEvents.TryRemove(entry.ProgramId, out var pendingEngineShutdown))
			{
				pendingEngineShutdown.Set();
			}

			removeTaskEngine(entry.ProgramId);

			// Re-applied on a pool thread so the notification handler returns promptly.
			threadPool.QueueUserWorkItem<int>(SetTaskEngineCount, configuredTaskEngineCount, ThreadPoolService.Priority.Normal);
		}

		private void removeTaskEngine(string taskEngineHostId)
		{
			// TryRemove makes removal idempotent: of concurrent callers, only one kills the host.
			if (engineHosts.TryRemove(taskEngineHostId, out var entry))
			{
				allEngines.TryRemove(GetEngineHostId(entry.EngineHost), out var _);

				if (!HasEngineHostExited(entry.EngineHost))
				{
					try
					{
						KillEngineHost(entry.EngineHost);
					}
					catch (Exception e)
					{
						LogError("removeTaskEngine - exception" + e?.ToString());
					}
				}
			}
		}

		protected abstract bool HasEngineHostExited(TEngineHost engineHost);
		protected abstract TEngineHost CreateEngineHost();
		protected abstract void ShutdownEngine(TEngineHost engineHost);
		protected abstract int GetEngineHostId(TaskEngineRegistryEntryData entry);
		protected abstract int GetEngineHostId(TEngineHost engineHost);
		protected abstract void KillEngineHost(TEngineHost engineHost);
		protected abstract bool WaitForEngineHostExit(TEngineHost engineHost, int milliSeconds);


		/// <summary>
		/// Pairs the host object with its registry entry, which the stop broadcast sends.
		/// </summary>
		private sealed class EngineHostEntry
		{
			public TEngineHost EngineHost { get; set; }
			public TaskEngineRegistryEntryData Entry { get; set; }
		}
	}
}
