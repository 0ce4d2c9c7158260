/*
 * Pulls batches of task configurations from storage for this engine's organization and site, and
 * runs them one after another on thread-pool work items. Three triggers call startNextTask: the
 * first work item queued on activation, a "tasksWaiting" notification, and a one-second interval
 * handler. Whichever caller gets the non-blocking gate fetches the next batch when the current one
 * is used up. executeTask loops through the batch by calling getNextTaskConfiguration under the
 * shared access lock, and calls startNextTask again when the batch ends. Three events let the
 * running executor see a context cancel, a lost keep-alive or an engine stop. They are set under
 * the lock and reset after each task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.threads;

namespace welvanix.core.framework.services.tasks.taskEngine
{
	public sealed class TaskEngineControllerService : Service
	{
		/// <summary>
		/// Sets the base wait before onSecondChanged triggers another fetch or keep-alive round.
		/// The Random jitter below adds 0..14 seconds to it.
		/// </summary>
		private const int NewTaskSecondInterval = 15;
		private const int KeepAliveSecondInterval = 15;
		private readonly object access = new object();
		/// <summary>
		/// Gate taken with Monitor.TryEnter in startNextTask. Only one caller at a time fetches or
		/// queues work, and the others return at once.
		/// </summary>
		private readonly object accessStartNextTask = new object();
		private readonly ManualResetEvent cancelContextEvent = new ManualResetEvent(false);
		/// <summary>
		/// Indexes into the current taskConfigurations batch that getNextTaskConfiguration must
		/// skip. They are filled by context cancels and failed keep-alives, and cleared when a new
		/// batch is fetched.
		/// </summary>
		private readonly HashSet<long> canceledTaskConfigurationIndexes = new HashSet<long>();
		private readonly ManualResetEvent notLongerAliveTaskEvent = new ManualResetEvent(false);
		/// <summary>
		/// Filled in the constructor as cancel, not-alive and terminate. executeTask polls it with
		/// WaitAny to decide whether to store the result.
		/// </summary>
		private readonly WaitHandle[] taskEvents = new WaitHandle[3];
		private readonly Stopwatch taskExecutionTime = new Stopwatch();
		/// <summary>
		/// Set after each task in executeTask and reset once that pass is done. terminateTaskEngine
		/// waits on it for up to 5 seconds.
		/// </summary>
		private readonly AutoResetEvent taskFinished = new AutoResetEvent(false);
		private readonly ManualResetEvent terminateTaskEngineEvent = new ManualResetEvent(false);
		private readonly Stopwatch totalTime = new Stopwatch();
		private long canceledContextTasksNotifyHandlerId;
		/// <summary>
		/// Position of the running entry in taskConfigurations. -1 means nothing has been picked
		/// yet, and a value at or past Length means the batch is used up.
		/// </summary>
		private long currentTaskConfigurationIndex = -1L;
		private long engineStopNotifyHandlerId;
		private int intervalElapsedHandlerId;
		private int lastTaskExecuted;
		/// <summary>
		/// Batch size passed to storage, adapted in startNextTask after each batch; 16 is used
		/// until the first adaptation.
		/// </summary>
		private int maxNextTasksCount = 16;
		/// <summary>
		/// MinValue makes the first interval tick due for a fetch attempt at once.
		/// </summary>
		private DateTime nextEngineNewTaskTime = DateTime.MinValue;
		private DateTime nextKeepAliveTime = DateTime.MinValue;
		private int organizationId;
		private Random random;
		private int siteId;
		private TaskConfigurationData[] taskConfigurations;
		private TaskEngineRegistryEntryData taskEngineRegistryEntry;
		private bool taskEngineTerminating;
		private int taskExecutionCount;
		private DateTime tasksExecutionStartTime = DateTime.MinValue;
		/// <summary>
		/// Count of finished tasks, changed only under access. The max-tasks exit check and the
		/// per-second rate use it.
		/// </summary>
		private int tasksExecuted;
		private long waitingTasksNotifyHandlerId;

		[InjectedService(RunLevel.Initialize)]
		private IThreadPool threadPool;

		[InjectedService(RunLevel.Initialize)]
		private IApplicationConfiguration applicationConfiguration;

		[InjectedService(RunLevel.Initialize)]
		private IEnvironment environment;

		[InjectedService(RunLevel.Initialize)]
		private INotification notification;

		[InjectedService(RunLevel.Initialize)]
		private IProgramId programId;

		[InjectedService(RunLevel.Initialize)]
		private IProgram program;

		[InjectedService(RunLevel.Initialize)]
		private ICurrentTime currentTime;

		[InjectedService(RunLevel.Initialize)]
		private IIntervalElapsed intervalElapsed;

		[InjectedService(RunLevel.Initialize)]
		private ITaskAgentStorage taskAgentStorage;

		[InjectedService(RunLevel.Initialize)]
		private ITaskConfigurationStorage taskConfigurationStorage;

		[InjectedService(RunLevel.Initialize)]
		private ISystemHealthClient systemHealthClient;

		public TaskEngineControllerService()
		{
			// The order of these events sets which one WaitAny reports first when several are set.
			this.taskEvents[0] = this.cancelContextEvent;
			this.taskEvents[1] = this.notLongerAliveTaskEvent;
			this.taskEvents[2] = this.terminateTaskEngineEvent;
		}

		protected override void Initialize()
		{
			base.Initialize();

			// terminateTaskEngine compares an incoming stop request against all five of these
			// fields before acting on it.
			this.taskEngineRegistryEntry = new TaskEngineRegistryEntryData
			{
				HostName = this.environment.HostName,
				ProgramId = this.programId.Id,
				ServiceManagerId = this.ServiceManager.InstanceId,
				AppDomainId = AppDomain.CurrentDomain.Id,
				ProcessId = this.environment.ProcessId
			};
		}

		protected override void Activate()
		{
			base.Activate();

			// Initialize and become visible as active task-engine by registration on task-infrastructure
			this.notification.BroadcastNotify("welvanix.tasks.taskEngineStarted",
				this.taskEngineRegistryEntry);
			this.LogDebug(
				$"engine host registered ({JsonConvert.SerializeObject(this.taskEngineRegistryEntry)})");

			// Prepare services 
			this.random = new Random(this.environment.ProcessId + this.ServiceManager.InstanceId);
			// Handlers get the site list of a waiting-tasks broadcast, a canceled context id, and
			// a stop request for an engine.
			this.waitingTasksNotifyHandlerId = this.notification.RegisterNotifyHandler<int[]>(
				"welvanix.tasks.tasksWaiting",
				this.checkForNewTask);
			this.canceledContextTasksNotifyHandlerId = this.notification.RegisterNotifyHandler<Guid>(
				"welvanix.tasks.taskContextCanceled",
				this.cancelContextTasks);
			this.engineStopNotifyHandlerId = this.notification.RegisterNotifyHandler<TaskEngineRegistryEntryData>(
				"welvanix.tasks.taskEngineStop",
				this.terminateTaskEngine);

			// Process status flags
			lock (this.access)
			{
				try
				{
					var task = this.taskAgentStorage.GetTaskAgentAddress(this.environment.HostName);
					// With no stored address for this host, a fresh address with site 0 is used. A
					// storage failure falls to the catch, which zeroes both ids.
					if (task == null)
					{
						task = new TaskAgentAddressData();
						task.SiteId = 0;
					}

					var taskAgentAddress = task;
					this.organizationId = taskAgentAddress.OrganizationId;
					this.siteId = taskAgentAddress.SiteId;
				}
				catch
				{
					this.organizationId = 0;
					this.siteId = 0;
				}
			}

			this.LogInfo($"TaskEngine-Addresses: organization-id = {this.organizationId}, site-id = {this.siteId}");

			this.totalTime.Start();

			// Start tasks execution
			// 1) Ask for new tasks in specified interval
			// 2) Process tasks as long as exists or engine will exit because of too much tasks executed.
			// 3) Update task status in database in a specified interval
			this.intervalElapsedHandlerId = this.intervalElapsed.RegisterIntervalElapsedHandler(1,
				this.onSecondChanged);
			// Starts the first fetch on the pool, not on the activating thread. Passing only this
			// engine's own site makes the site check in checkForNewTask pass.
			this.threadPool.QueueUserWorkItem<object>(data => { this.checkForNewTask(new[] { this.siteId }); },
				null,
				ThreadPoolService.Priority.Normal);
		}

		protected override void Deactivate()
		{
			this.intervalElapsed?.UnregisterIntervalElapsedHandler(this.intervalElapsedHandlerId);

			this.totalTime.Stop();
			// Load is execution ticks times 100 over total ticks, with total held at 1 or more.
			// For example, 30 s of execution in 120 s of runtime gives 25%.
			this.LogInfo(
				$"Task Engine Execution Statistic: Total runtime = {this.totalTime.Elapsed}, Tasks executed = {this.taskExecutionCount}, Tasks execution time = {this.taskExecutionTime.Elapsed}, Task engine load = {this.taskExecutionTime.ElapsedTicks * 100 / Math.Max(1L, this.totalTime.ElapsedTicks)}%");

			base.Deactivate();
		}

		protected override void Exit()
		{
			base.Exit();

			// Handlers are removed before the stopped broadcast, so this engine ignores
			// notifications that follow it.
			this.notification.UnregisterNotifyHandler(this.engineStopNotifyHandlerId);
			this.notification.UnregisterNotifyHandler(this.canceledContextTasksNotifyHandlerId);
			this.notification.UnregisterNotifyHandler(this.waitingTasksNotifyHandlerId);

			this.notification.BroadcastNotify("welvanix.tasks.taskEngineStopped",
				this.taskEngineRegistryEntry);
		}

		/// <summary>
		/// Reacts to a waiting-tasks broadcast only when the engine is idle and the broadcast lists
		/// its site. Otherwise the running batch is left to finish first.
		/// </summary>
		private void checkForNewTask(int[] siteIds)
		{
			var startNewTask = false;

			lock (this.access)
			{
				startNewTask = (this.taskConfigurations == null || this.currentTaskConfigurationIndex < 0 ||
				                this.currentTaskConfigurationIndex >= this.taskConfigurations.Length) &&
				               siteIds.Contains(this.siteId);
			}

			if (startNewTask)
			{
				this.startNextTask();
			}
		}

		/// <summary>
		/// Acts only on a stop request whose host name (case-insensitive), program, process, app
		/// domain and service-manager ids all equal this engine's own entry. Requests for other
		/// engines are ignored.
		/// </summary>
		private void terminateTaskEngine(TaskEngineRegistryEntryData taskEngineRegistryEntry)
		{
			// Check if we need to process terminate notification
			if (this.taskEngineRegistryEntry.HostName.Equals(taskEngineRegistryEntry.HostName,
				    StringComparison.OrdinalIgnoreCase) &&
			    this.taskEngineRegistryEntry.ProgramId.Equals(taskEngineRegistryEntry.ProgramId) &&
			    this.taskEngineRegistryEntry.ProcessId == taskEngineRegistryEntry.ProcessId &&
			    this.taskEngineRegistryEntry.AppDomainId == taskEngineRegistryEntry.AppDomainId &&
			    this.taskEngineRegistryEntry.ServiceManagerId == taskEngineRegistryEntry.ServiceManagerId)
			{
				this.LogDebug("Terminating TaskEngine!");

				// Shutdown the TaskEngine
				var currentTaskRunning = false;
				lock (this.access)
				{
					// The flag stops onSecondChanged and startNextTask from starting anything new.
					// The set events are seen by a running executor through its handles and by
					// executeTask's WaitAny, which then skips FinishTask.
					this.taskEngineTerminating = true;
					this.notLongerAliveTaskEvent.Set();
					this.terminateTaskEngineEvent.Set();
					this.nextEngineNewTaskTime = DateTime.MaxValue;
					// Dropping the batch makes getNextTaskConfiguration return null, so the
					// executeTask loop stops after the current task.
					currentTaskRunning = this.taskConfigurations != null &&
					                     this.currentTaskConfigurationIndex >= 0 &&
					                     this.currentTaskConfigurationIndex <
					                     this.taskConfigurations.Length;
					this.taskConfigurations = null;
					this.currentTaskConfigurationIndex = -1;
				}

				// The current configuration is running and must be signaled to be terminated.
				// The normal termination by calling InitiateShutdown is signaling the same events
				// but the TaskEngine is not running and so signaling has no effect.
				// The closed signals must be handled, but only if the current task configuration is terminating to avoid problems.
				if (currentTaskRunning)
				{
					// This gives a running task up to 5 seconds to finish and signal taskFinished.
					// The events are reset afterwards, and shutdown proceeds whether or not the
					// task finished.
					this.taskFinished.WaitOne((int)TimeSpan.FromSeconds(5)
						.TotalMilliseconds);
				}

				this.cancelContextEvent.Reset();
				this.notLongerAliveTaskEvent.Reset();
				this.terminateTaskEngineEvent.Reset();

				// The events are reset before this call, so the engine is left with no set events
				// when shutdown begins.
				this.program.InitiateShutdown();
			}
		}

		/// <summary>
		/// Marks every entry from the current index to the end whose ContextId matches. Later
		/// entries are skipped when picked, and only the running one is signaled to stop.
		/// </summary>
		private void cancelContextTasks(Guid contextId)
		{
			lock (this.access)
			{
				if (this.taskConfigurations != null)
				{
					// With index -1 (nothing picked yet), the scan starts at 0.
					for (var index =
					         Math.Max((int)this.currentTaskConfigurationIndex, 0);
					     index < (this.taskConfigurations?.Length ?? 0);
					     index++)
					{
						if (this.taskConfigurations?[index]
							    .ContextId.Equals(contextId) ?? false)
						{
							this.canceledTaskConfigurationIndexes.Add(index);
							if (index == this.currentTaskConfigurationIndex)
							{
								this.LogDebug("Current task context canceled!");
								this.cancelContextEvent.Set();
							}
						}
					}
				}
			}
		}

		private void onSecondChanged(DateTime lastIntervalTime, DateTime now)
		{
			// Handling new task on next free position in task engine
			var totalTasks = 0;
			var totalExecutedTasks = 0;
			var totalExecutedTasksAverage = 0;
			var checkForMarkTasksAsAlive = false;
			var startNextTask = false;
			lock (this.access)
			{
				// Once terminating, no stats, fetches or keep-alives run, and no health details
				// are reported.
				if (this.taskEngineTerminating)
				{
					return;
				}

				totalTasks = this.tasksExecuted;
				// This is the count of entries from the current position to the end of the batch,
				// including the running one. For example, Length 10 and index 3 give 7, and with
				// no batch it is 0.
				totalExecutedTasks = Math.Max(0,
					(this.taskConfigurations?.Length ?? 0) -
					(int)Math.Max(0L, this.currentTaskConfigurationIndex));
				// This is the number of tasks finished since the last tick, divided by the seconds
				// between ticks and rounded. For example, 6 tasks over 2 seconds gives 3.
				totalExecutedTasksAverage = Convert.ToInt32(
					Math.Round((totalTasks - this.lastTaskExecuted) / now.Subtract(lastIntervalTime)
						.TotalSeconds, 0));
				this.lastTaskExecuted = this.tasksExecuted;

				if (now >= this.nextEngineNewTaskTime)
				{
					if (this.taskConfigurations == null ||
					    this.currentTaskConfigurationIndex >= this.taskConfigurations.Length)
					{
						// The next due time advances from its previous value, not from now, by 15
						// plus 0..14 seconds. It advances only when a fetch is started here.
						this.nextEngineNewTaskTime =
							this.nextEngineNewTaskTime.AddSeconds(NewTaskSecondInterval +
							                                      this.random.Next(KeepAliveSecondInterval));
						startNextTask = true;
					}
				}
			}

			// If task engine is idle, index == -1, if task engine is running index >= 0
			if (startNextTask)
			{
				this.startNextTask();
			}

			// Keeping tasks alive which are running on this task engine
			long[] currentTaskConfigurationIds = null;
			TaskConfigurationData[] keepAliveTaskConfigurations = null;
			lock (this.access)
			{
				if (now >= this.nextKeepAliveTime)
				{
					if (this.taskConfigurations != null && this.taskConfigurations.Length != 0)
					{
						// Ids from the current entry to the end are read under the lock. The
						// storage call then runs outside it, so the executor and other callers are
						// not blocked while storage answers.
						currentTaskConfigurationIds = this.taskConfigurations
							.Skip((int)Math.Max(this.currentTaskConfigurationIndex, 0L))
							.Select(tc => tc.Id)
							.ToArray();
						keepAliveTaskConfigurations = this.taskConfigurations;
						checkForMarkTasksAsAlive = true;
					}

					// The keep-alive time moves ahead even when there is no batch to report.
					// Sending ids is then skipped until the next due time.
					this.nextKeepAliveTime = now.AddSeconds(NewTaskSecondInterval +
					                                        this.random.Next(
						                                        KeepAliveSecondInterval));
				}
			}

			if (checkForMarkTasksAsAlive)
			{
				// Any sent id missing from the returned set is treated as no longer alive.
				var aliveIds = this.taskConfigurationStorage.MarkTasksAsAlive(currentTaskConfigurationIds)
					.ToHashSet();
				lock (this.access)
				{
					// Only the batch whose ids were sent is checked; a batch fetched meanwhile is left alone.
					if (this.taskConfigurations != null &&
					    ReferenceEquals(this.taskConfigurations, keepAliveTaskConfigurations))
					{
						for (var index =
						         Math.Max((int)this.currentTaskConfigurationIndex, 0);
						     index < (this.taskConfigurations?.Length ?? 0);
						     index++)
						{
							// A pending entry that is no longer alive is only skipped later. The
							// running one also gets its not-alive event set.
							if (!aliveIds.Contains(this.taskConfigurations?[index].Id ?? -1L))
							{
								this.canceledTaskConfigurationIndexes.Add(index);
								if (index == this.currentTaskConfigurationIndex)
								{
									this.LogDebug(
										$"The current executing task {this.taskConfigurations?[index]} is not longer alive and will be canceled!");
									this.notLongerAliveTaskEvent.Set();
								}
							}
						}
					}
				}
			}

			// Keys 300 to 304 carry the values computed on this tick plus two execution-time
			// figures. These are the rounded total execution seconds and the execution share of
			// total runtime as a rounded percentage.
			this.systemHealthClient.SetComponentHealthDetails(
				new Dictionary<int, object>
				{
					{ 300, totalTasks },
					{ 
						301, 
						totalExecutedTasks 
					},
					{ 
						302, 
						totalExecutedTasksAverage 
					},
					{
						303,
						Convert.ToInt32(Math.Round(this.taskExecutionTime.Elapsed.TotalSeconds, 0))
					},
					{
						304,
						Convert.ToInt32(
							Math.Round(this.taskExecutionTime.ElapsedTicks * 100d /
							           this.totalTime.ElapsedTicks, 0))
					}
				});
		}

		/// <summary>
		/// Queues the next entry of the current batch. When the batch is used up, it fetches a new
		/// one first, or starts shutdown after too many tasks. Concurrent callers return at once
		/// because of the TryEnter gate.
		/// </summary>
		private void startNextTask()
		{
			if (!Monitor.TryEnter(this.accessStartNextTask))
			{
				return;
			}

			try
			{
				// Execute this code only if this service is running and no other task is executing.
				lock (this.access)
				{
					// Do not startup new tasks of task engine is terminating
					if (this.taskEngineTerminating)
					{
						return;
					}

					// Wait for exit if enough tasks are executed
					if ((this.taskConfigurations?.Length ?? 0) <=
					    this.currentTaskConfigurationIndex &&
					    this.tasksExecuted > this.applicationConfiguration.GetValue(
						    @"taskEngine.maxTasksUntilExit",
						    10000))
					{
						// The exit needs the batch to be used up and more than
						// taskEngine.maxTasksUntilExit tasks (default 10000) to have run. With no
						// batch and index -1, 0 <= -1 fails, so the engine never exits before its
						// first fetch.
						this.taskEngineTerminating = true;
						this.program.InitiateShutdown();
						return;
					}
				}

				// Get new task configurations from storage if all tasks are executed and task engine has finished processing
				try
				{
					var fetchNewTasks = false;
					lock (this.access)
					{
						if (this.taskConfigurations == null ||
						    this.currentTaskConfigurationIndex >= this.taskConfigurations.Length)
						{
							// Adapt the max task count to fetch from task store depending on the delay between running task 
							// count and fetched task count. If this is lower than min value or higher than max value adapt the 
							// fetch task count.
							if (this.tasksExecutionStartTime > DateTime.MinValue)
							{
								// Seconds since the previous batch was fetched, held at 1 or more.
								var timespanSeconds = Math.Max(1,
									Convert.ToInt32(this.currentTime.GetCurrentUtcTime()
										.Subtract(this.tasksExecutionStartTime)
										.TotalSeconds));
								// New size = intervalSeconds × old size / elapsed seconds, clamped
								// to [minCount, maxCount]. With defaults, old size 16 and 8 s
								// elapsed give 2×16/8 = 4. With 1 s elapsed, 32 is cut to 16.
								this.maxNextTasksCount = Math.Max(
									this.applicationConfiguration.GetValue(
										@"taskEngine.nextTasks.minCount",
										1),
									Math.Min(this.applicationConfiguration.GetValue(
											@"taskEngine.nextTasks.maxCount",
											16),
										this.applicationConfiguration.GetValue(
											@"taskEngine.nextTasks.intervalSeconds",
											2) * this.maxNextTasksCount / timespanSeconds));
							}

							fetchNewTasks = true;
						}
					}

					// Starting Task-Engine
					if (fetchNewTasks)
					{
						// Storage marks the returned tasks as executing. This call runs outside
						// the access lock.
						var taskConfigurations =
							this.taskConfigurationStorage.GetNextTasksAndMarkAsExecuting(
								this.organizationId,
								this.siteId,
								this.maxNextTasksCount);
						lock (this.access)
						{
							var currentTime = this.currentTime.GetCurrentUtcTime();
							// The first keep-alive comes 15 to 29 seconds after the fetch.
							this.nextKeepAliveTime = currentTime.AddSeconds(KeepAliveSecondInterval +
							                                                this.random.Next(
								                                                KeepAliveSecondInterval));
							this.tasksExecutionStartTime = currentTime;
							this.taskConfigurations = taskConfigurations;
							this.currentTaskConfigurationIndex = -1;
							// Old skip marks refer to positions in the previous batch, so they are
							// cleared with it.
							this.canceledTaskConfigurationIndexes.Clear();
							// This picks the first non-skipped entry. An empty batch queues
							// nothing, and the next trigger fetches again.
							var nextTaskConfiguration = this.getNextTaskConfiguration();
							if (nextTaskConfiguration != null)
							{
								this.threadPool.QueueUserWorkItem(this.executeTask,
									nextTaskConfiguration,
									ThreadPoolService.Priority.Normal);
							}
						}

						return;
					}

					// Running Task-Engine
					lock (this.access)
					{
						// Reached only when a batch is still in progress. It advances the shared
						// index one step and queues that entry as a separate work item.
						var nextTaskConfiguration = this.getNextTaskConfiguration();
						if (nextTaskConfiguration != null)
						{
							this.threadPool.QueueUserWorkItem(this.executeTask,
								nextTaskConfiguration,
								ThreadPoolService.Priority.Normal);
						}
					}
				}
				catch (Exception ex)
				{
					this.LogError($"Failed to get next tasks: {ex.Message}");
				}
			}
			finally
			{
				Monitor.Exit(this.accessStartNextTask);
			}
		}

		/// <summary>
		/// Advances currentTaskConfigurationIndex past all skip-marked entries and returns the
		/// entry it lands on. It returns null, with the index at or past Length, when the batch is
		/// used up. It must be called under access.
		/// </summary>
		private TaskConfigurationData getNextTaskConfiguration()
		{
			if (this.taskConfigurations == null ||
			    this.currentTaskConfigurationIndex >= this.taskConfigurations.Length)
			{
				return null;
			}

			TaskConfigurationData result = null;
			// Starting from -1 this lands on 0. With entries 0 and 1 marked, it moves on to 2.
			this.currentTaskConfigurationIndex++;
			while (this.currentTaskConfigurationIndex < (this.taskConfigurations?.Length ?? 0) &&
			       this.canceledTaskConfigurationIndexes.Contains(this.currentTaskConfigurationIndex))
			{
				this.currentTaskConfigurationIndex++;
			}

			if (this.currentTaskConfigurationIndex < (this.taskConfigurations?.Length ?? 0))
			{
				result = this.taskConfigurations?[this.currentTaskConfigurationIndex];
			}

			return result;
		}

		/// <summary>
		/// Runs one entry and then keeps running the next ones from the batch on the same work
		/// item, until getNextTaskConfiguration returns null. At that point startNextTask fetches a
		/// new batch, which runs on a new work item.
		/// </summary>
		private void executeTask(TaskConfigurationData taskConfiguration)
		{
			// restoreState starts with the previous result value and Unknown state. The executor
			// may change both.
			do
			{
				// Start execution of task with back up of task-result if execution fails.
				var restoreState = new TaskResultData
				{
					TaskId = taskConfiguration.Id,
					TaskTypeId = taskConfiguration.TaskTypeId,
					Value = taskConfiguration.PreviousResult?.Value,
					TaskState = TaskStates.Unknown
				};

				// An unregistered task type ends this loop and starts shutdown. The remaining
				// entries of the batch are not run.
				var taskExecutor = this.ServiceManager?
					.GetFeature<ITaskExecutorRegistry>(true)?
					.GetTaskExecutor(taskConfiguration.TaskTypeId);
				if (taskExecutor != null)
				{
					try
					{
						// Start timing measurement and execution count
						this.taskExecutionTime.Start();
						this.LogDebug(
							$"Starting execution of task {taskConfiguration.TaskTypeId} ({taskConfiguration.Id})");
						this.taskExecutionCount += 1;

						// Execute task by passing task configuration
						taskExecutor.ExecuteTask(taskConfiguration, restoreState, this.cancelContextEvent,
							this.notLongerAliveTaskEvent, this.terminateTaskEngineEvent);

						// An executor that leaves the state Unknown is counted as succeeded. A
						// state it sets itself, such as a failure, is kept.
						restoreState.TaskState = restoreState.TaskState == TaskStates.Unknown
							? TaskStates.Succeeded
							: restoreState.TaskState;

						// Execute store only if task engine was not terminated.
						if (WaitHandle.WaitAny(this.taskEvents, 0) ==
						    WaitHandle.WaitTimeout)
						{
							// Send/store tasks with current execution result
							try
							{
								// FinishTask runs only when WaitAny with a zero timeout found none
								// of the three events set. A storage failure is logged, and the
								// loop goes on.
								this.taskConfigurationStorage.FinishTask(taskConfiguration, restoreState);
							}
							catch (Exception ex)
							{
								this.LogError(ex.ToString());
							}
						}
						else
						{
							this.LogDebug($"Canceled task with id {taskConfiguration.Id}");
						}
					}
					// Task execution was aborted via CancellationToken, log message and continue
					catch (OperationCanceledException)
					{
						// The other exceptions are logged, and the loop also goes on to the next
						// entry.
						this.LogDebug($"Canceled task with id {taskConfiguration.Id}");
					}
					catch (Exception ex)
					{
						this.LogError($"Error while executing task  with id {taskConfiguration.Id}: {ex}");
					}
					finally
					{
						// Stop timing measurement
						this.taskExecutionTime.Stop();

						var tasksExecuted = false;
						lock (this.access)
						{
							// Reset cancel context, otherwise the next running task would also immediately be canceled.
							this.cancelContextEvent.Reset();
							// Both per-task events are cleared before the next entry is picked.
							// The terminate event is left set.
							this.notLongerAliveTaskEvent.Reset();
							// The counter is raised for successful, canceled and failed runs
							// alike.
							this.tasksExecuted += 1;
							this.taskFinished.Set();

							// Check for next task configuration
							taskConfiguration = this.getNextTaskConfiguration();
							// Null means the batch is used up. startNextTask is then called
							// outside the lock, since it takes the lock itself.
							if (taskConfiguration == null)
							{
								tasksExecuted = true;
							}
						}

						if (tasksExecuted)
						{
							// Try to start next tasks if available because task-engine is running out of tasks.
							this.startNextTask();
						}

						// Reset after startNextTask returns, so the signal stays set while a new
						// batch is fetched.
						this.taskFinished.Reset();
					}
				}
				else
				{
					// A null executor also covers the case of no executor registry being found.
					this.LogError($"Unknown task-type: {taskConfiguration.TaskTypeId}");
					this.program.InitiateShutdown();
					return;
				}
			}
			while (taskConfiguration != null);
		}
	}
}
