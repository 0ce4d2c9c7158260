/*
 * Keeps the number of task engines on this host equal to the count in the agent configuration
 * stored for the host name. Activate works on a pool thread. It loads the configuration, retrying
 * for up to 120 seconds, then subscribes to configuration-change notifications and registers three
 * timers. Every 4 seconds a reload runs while no configuration is held. Every 10 seconds
 * terminated engines are removed and the configured count restored. Every 60 seconds a keep-alive
 * is written to storage. These handlers share currentTaskAgentConfiguration. Repeated failures,
 * too many concurrent reloads or a change of organization or site end in program.InitiateShutdown.
 */
using System;
using System.Threading;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.tasks.taskAgent
{
	public sealed class TaskAgentService : Service, ITaskAgent, IFeature
	{
		private int agentConfigurationIntervalElapsedHandlerId;
		private int agentIsAliveIntervalElapsedHandlerId;
		private TaskAgentConfigurationData currentTaskAgentConfiguration;
		private int engineCountIntervalElapsedHandlerId;
		/// <summary>
		/// Number of updateTaskAgentConfiguration attempts currently inside their try block across
		/// all threads; the finally block decrements it on every path, including early returns.
		/// </summary>
		private int pendingUpdateCalls;
		/// <summary>
		/// Set while an update applies a new engine count and by ShutdownAllTaskEngines, so the
		/// 10-second check cannot restart engines meanwhile; after a shutdown it stays set until a
		/// later update clears it.
		/// </summary>
		private bool suspendEngineChecks;
		/// <summary>
		/// Consecutive keep-alive failures; reset to 0 by each successful keep-alive write.
		/// </summary>
		private int keepAliveErrorCount;

		[InjectedService(RunLevel.Activate)] private IThreadPool threadPool;
		[InjectedService(RunLevel.Activate)] private INotification notification;
		[InjectedService(RunLevel.Activate)] private IProgram program;
		[InjectedService(RunLevel.Activate)] private IEnvironment environment;
		[InjectedService(RunLevel.Activate)] private ICurrentTime currentTime;
		[InjectedService(RunLevel.Activate)] private IIntervalElapsed intervalElapsed;
		[InjectedService(RunLevel.Activate)] private ITaskAgentStorage taskAgentStorage;
		[InjectedService(RunLevel.Load)] private ITaskEngineManagement taskEngineManagement;


		/// <summary>
		/// Blocks the periodic check first, then zeroes the held count so any later restore asks
		/// for no engines, and finally asks engine management for zero engines.
		/// </summary>
		public void ShutdownAllTaskEngines()
		{
			suspendEngineChecks = true;
			if (currentTaskAgentConfiguration != null)
			{
				currentTaskAgentConfiguration.TaskEngineCount = 0;
			}
			// The null-conditional skips the call when no engine management service is present.
			taskEngineManagement?.SetTaskEngineCount(0);
		}


		protected override void Activate()
		{
			base.Activate();

			// The initial load can sleep and retry for up to 120 seconds, so it runs off the
			// activation thread. Handlers are registered once that call returns, whether or not a
			// configuration was found; the 4-second timer then keeps retrying.
			threadPool.QueueUserWorkItem(_ =>
			{
				updateTaskAgentConfiguration(120);
				notification.RegisterNotifyHandler<string>("welvanix.tasks.taskAgentConfigurationChanged", onTaskAgentConfigurationChanged);
				engineCountIntervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(10, engineCountIntervalElapsed); // 10 sec
				agentIsAliveIntervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(60, agentIsAliveIntervalElapsed); // 1 min
				agentConfigurationIntervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(4, agentConfigurationIntervalElapsed); // 4 sec
			}, 0, ThreadPoolService.Priority.Normal);
		}

		protected override void Deactivate()
		{
			// Timers go first so none of them restarts engines after the shutdown below.
			intervalElapsed.UnregisterIntervalElapsedHandler(agentConfigurationIntervalElapsedHandlerId);
			intervalElapsed.UnregisterIntervalElapsedHandler(agentIsAliveIntervalElapsedHandlerId);
			intervalElapsed.UnregisterIntervalElapsedHandler(engineCountIntervalElapsedHandlerId);

			base.Deactivate();

			ShutdownAllTaskEngines();
		}

		private void onTaskAgentConfigurationChanged(string hostName)
		{
			// "*" addresses every agent; host names compare case-insensitively.
			if (hostName.Equals(this.environment.HostName, StringComparison.OrdinalIgnoreCase) || (hostName.Equals("*")))
			{
				// With a limit of 0 the loop makes exactly one attempt, because the elapsed time
				// is never below 0 seconds.
				updateTaskAgentConfiguration(0);
			}
		}

		/// <summary>
		/// Reads this host's configuration, retrying every 250 ms until it succeeds or
		/// maxWaitSeconds have passed since the first attempt. The engine count is applied on a
		/// pool thread.
		/// </summary>
		private void updateTaskAgentConfiguration(int maxWaitSeconds)
		{
			DateTime beginTime = currentTime.GetCurrentUtcTime();
			string message = null;
			bool isFirstAttempt = true;
			bool success = false;
			TimeSpan duration;
			do
			{
				if (!isFirstAttempt)
				{
					Thread.Sleep(250);
				}

				try
				{
					// A sixth concurrent caller inside this block shuts the program down instead
					// of piling up further storage calls.
					if (Interlocked.Increment(ref pendingUpdateCalls) > 5)
					{
						LogDiagnostic("Too much pending calls to update the task agent configuration.");
						program.InitiateShutdown();
						return;
					}

					TaskAgentConfigurationData taskAgentConfiguration = taskAgentStorage.GetAgentConfiguration(environment.HostName);

					if (taskAgentConfiguration == null)
					{
						// No configuration for this host: the method returns without logging or
						// shutting down, since message is still null.
						// agentConfigurationIntervalElapsed retries while nothing is held.
						return;
					}

					if (currentTaskAgentConfiguration != null)
					{
						if ((currentTaskAgentConfiguration.Address.OrganizationId != taskAgentConfiguration.Address.OrganizationId) ||
							(currentTaskAgentConfiguration.Address.SiteId != taskAgentConfiguration.Address.SiteId))
						{
							// Organization/Site changed: Shutdown any active task engine and initiate shutdown.
							LogInfo("Organization or site changed for this agent. Shutting down all active task engines & restart agent...");
							// A move to another organization or site needs a fresh start, so
							// engines stop and the program exits; the old configuration stays, so a
							// later update takes this branch again instead of restarting engines.
							ShutdownAllTaskEngines();
							program.InitiateShutdown();
							return;
						}
					}

					// Once this is set, the 4-second timer stops reloading; later changes arrive
					// only through the change notification.
					currentTaskAgentConfiguration = taskAgentConfiguration;

					threadPool.QueueUserWorkItem<object>(data =>
					{
						suspendEngineChecks = true;
						// Reads the field when the work item runs, not the object captured here,
						// so a newer configuration stored in between is the one applied.
						taskEngineManagement.SetTaskEngineCount(currentTaskAgentConfiguration.TaskEngineCount);
						suspendEngineChecks = false;
					}, null, ThreadPoolService.Priority.Normal);
					success = true;
					break;
				}
				catch (System.Runtime.Remoting.RemotingException)
				{
					// Only the message from the last failed attempt is logged after the loop.
					message = "Failed to get task agent configuration!";
				}
				catch (NullReferenceException)
				{
					message = "Failed to get task agent configuration!";
				}
				catch (Exception ex)
				{
					message = $"Error while updating task agent configuration: {ex}";
				}
				finally
				{
					Interlocked.Decrement(ref pendingUpdateCalls);
				}

				if (success)
				{
					break;
				}

				isFirstAttempt = false;
				DateTime now = currentTime.GetCurrentUtcTime();
				duration = now.Subtract(beginTime);
			} while (duration.TotalSeconds < maxWaitSeconds);

			// Reached after every attempt failed with an exception; early returns from inside the
			// loop skip this.
			if (!success && !string.IsNullOrEmpty(message))
			{
				LogError(message);
				program.InitiateShutdown();
			}
		}

		private void engineCountIntervalElapsed(DateTime lastIntervalTime, DateTime now)
		{
			if (!suspendEngineChecks && currentTaskAgentConfiguration != null)
			{
				if (taskEngineManagement.CheckForTerminatedTaskEngines())
				{
					if (currentTaskAgentConfiguration != null)
					{
						taskEngineManagement.SetTaskEngineCount(currentTaskAgentConfiguration.TaskEngineCount);
					}
				}
			}
		}

		private void agentIsAliveIntervalElapsed(DateTime lastIntervalTime, DateTime now)
		{
			try
			{
				// Marks the agent active until three minutes from now, which covers three periods
				// of this 60-second timer.
				taskAgentStorage.IsActive(environment.HostName, currentTime.GetCurrentUtcTime().AddMinutes(3));
				Interlocked.Exchange(ref keepAliveErrorCount, 0);
			}
			catch (Exception ex)
			{
				// The first three consecutive failures only warn; the fourth shuts the program
				// down.
				if (Interlocked.Increment(ref keepAliveErrorCount) > 3)
				{
					LogError($"Error while keeping alive task agent: {ex}");
					program.InitiateShutdown();
				}
				else
				{
					LogWarning($"Error while keeping alive task agent: {ex}");
				}
			}
		}

		private void agentConfigurationIntervalElapsed(DateTime lastIntervalTime, DateTime now)
		{
			// Work is queued so the timer thread does not wait on storage; the single attempt
			// (limit 0) repeats on each tick while nothing is loaded.
			if (currentTaskAgentConfiguration == null)
			{
				threadPool.QueueUserWorkItem<object>(data =>
				{
					updateTaskAgentConfiguration(0);
				}, null, ThreadPoolService.Priority.Normal);
			}
		}
	}
}
