/*
 * Keeps task configurations in SQL Server through named database commands and moves tasks through
 * their lifecycle: filtered reads, claiming a site's next tasks as executing, keep-alive marks,
 * finishing (child tasks, follow-up tasks, pause, success, failure), saving, updating and
 * deleting. Every task command runs through queryTasks or ExecuteCommand under the taskAccess
 * lock, and getTasks rebuilds TaskConfigurationData objects from a two-table result with their
 * error messages attached. Saving and marking record site ids and counters that the one-second
 * timer handler drains. That handler also reschedules dead tasks, logs throughput and broadcasts
 * which sites have waiting tasks. Register installs the converter for the task table parameter,
 * and Activate and Deactivate add and remove the timer handler.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace welvanix.core.storages.mssql.services
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Critical Code Smell", "S1067:Expressions should not be too complex", Justification = "<Pending>")]
    public sealed class MsSqlTaskConfigurationStorageService : MsSqlCoreBaseStorageService, ITaskConfigurationStorage, IFeature
    {
        /// <summary>
        /// Sites that gained new or re-marked tasks since the last timer tick. SaveNewTasks and
        /// markTask fill it, and onSecondChanged copies and clears it. The set itself serves as its
        /// lock.
        /// </summary>
        private readonly HashSet<int> newTaskSiteIds = new();
        /// <summary>
        /// Number of saved tasks per task type id since the last statistics log. It is locked on
        /// itself and cleared only after it has been logged.
        /// </summary>
        private readonly Dictionary<string, int> newTaskTypeCounts = new();
        /// <summary>
        /// Serializes the task commands issued by queryTasks, UpdateTask and
        /// DeleteWaitingRootTasks, so two of them never run at the same time on this instance.
        /// </summary>
        private readonly object taskAccess = new();
        /// <summary>
        /// Guards the cached dump flag, its refresh time and the dump query in dumpTables.
        /// </summary>
        private readonly object taskDumpAccess = new();

        /// <summary>
        /// Multiplier, kept between 1 and 10, on the number of tasks requested in
        /// GetNextTasksAndMarkAsExecuting. It rises when a whole batch turned out to be already
        /// finished and falls when more usable tasks came back than were asked for.
        /// </summary>
        private int currentNextTaskFactor = 1;
        /// <summary>
        /// Calls to FinishTask since the last statistics log. It is changed only through
        /// Interlocked and reset to zero by onSecondChanged.
        /// </summary>
        private long finishedTaskCount;
        /// <summary>
        /// When the dump flag was last read from configuration. MinValue forces a read on the first
        /// dump.
        /// </summary>
        private DateTime lastTaskDumpEnabledTime = DateTime.MinValue;
        /// <summary>
        /// MinValue means no statistics interval has started yet, so the first maintenance pass
        /// logs no rates.
        /// </summary>
        private DateTime lastTaskMaintenanceTime = DateTime.MinValue;
        /// <summary>
        /// Handler id returned by RegisterIntervalElapsedHandler in Activate. Deactivate needs it
        /// to unregister.
        /// </summary>
        private int intervalElapsedHandlerId;
        /// <summary>
        /// MinValue makes the very first timer tick run maintenance.
        /// </summary>
        private DateTime nextTaskMaintenanceTime = DateTime.MinValue;
        /// <summary>
        /// Number of tasks saved since the last statistics log. It is added to through Interlocked
        /// and swapped to zero by onSecondChanged.
        /// </summary>
        private long newTaskCount;
        private bool taskDumpEnabled;

        [InjectedService(RunLevel.Load)] private IApplicationConfiguration applicationConfiguration = default!;
        [InjectedService(RunLevel.Load)] private ITaskWorkflowRegistry taskWorkflowRegistry = default!;
        [InjectedService(RunLevel.Load)] private ITaskEventHandlerRegistry taskEventHandlerRegistry = default!;
        [InjectedService(RunLevel.Load)] private INotification notifyService = default!;
        /// <summary>
        /// Needed at the Register level because Register uses it to add the table parameter
        /// converter. The timer service below is only needed from Activate on.
        /// </summary>
        [InjectedService(RunLevel.Register)] private IDataBaseCommandCollection commandCollection = default!;
        [InjectedService(RunLevel.Load)] private IExecutionPlan executionPlan = default!;
        [InjectedService(RunLevel.Activate)] private IIntervalElapsed intervalElapsedService = default!;

        protected override string[] ServiceNames { get; } = new[] { "welvanix.services.tasks.storage.configuration" };

        /// <summary>
        /// Builds one SQL condition per filter that is given and joins them with AND into the
        /// $WHERE$ placeholder of core.getTasks. For example, taskIds {5} with onlyRootTasks gives
        /// " (d._id = 5)  AND  (d._parent_task_id=0) ". A null filter adds nothing. A non-null
        /// taskIds or contextIds array must not be empty, because the single-value branch reads
        /// index 0. An empty siteIds array is skipped instead.
        /// </summary>
        public TaskConfigurationData[] GetTasks(long[]? taskIds = null, int[]? taskStates = null,
            int[]? siteIds = null, Guid[]? contextIds = null, bool onlyRootTasks = false)
        {
            var conditions = new List<string>();

            if (taskIds != null)
                conditions.Add(taskIds.Length > 1
                    ? $" (d._id in ({string.Join(",", taskIds)})) "
                    : $" (d._id = {taskIds[0]}) ");
            if (contextIds != null)
            {
                var cidStr = contextIds.Select(g => g.ToString()).ToList();
                // With one id the quotes come from the format string below. With several ids each
                // one is quoted here, so two guids become 'a','b' inside the IN list.
                var strIds = contextIds.Length > 1 ? string.Join(",", cidStr.ToArray().Select(s => "'" + s + "'")) : cidStr[0];
                conditions.Add(contextIds.Length > 1
                    ? $" (d._context_id in ({strIds})) "
                    : $" (d._context_id = '{strIds}') ");
            }
            if (siteIds != null && siteIds.Length != 0)
                conditions.Add(siteIds.Length > 1
                    ? $" (d._site_id in ({string.Join(",", siteIds)})) "
                    : $" (d._site_id = {siteIds[0]}) ");
            if (onlyRootTasks)
                conditions.Add(" (d._parent_task_id=0) ");
            // Each state adds its own condition, joined with AND like the other filters. Listing
            // Waiting and Paused therefore requires both the w and p rows to exist. Unknown
            // matches rows where none of the five state aliases is present.
            if (taskStates != null)
                foreach (int taskState in taskStates)
                {
                    if (taskState == TaskStates.Waiting)
                        conditions.Add(" (w._id IS NOT NULL) ");
                    if (taskState == TaskStates.Paused)
                        conditions.Add(" (p._id IS NOT NULL) ");
                    if (taskState == TaskStates.Executing)
                        conditions.Add(" (r._id IS NOT NULL) ");
                    if (taskState == TaskStates.Succeeded)
                        conditions.Add(" (f._id IS NOT NULL) ");
                    if (taskState == TaskStates.Failed)
                        conditions.Add(" (e._id IS NOT NULL) ");
                    if (taskState == TaskStates.Unknown)
                        conditions.Add(" ((w._id IS NULL) AND (p._id IS NULL) AND (r._id IS NULL) AND (f._id IS NULL) AND (e._id IS NULL)) ");
                }

            // Without any filter the clause becomes (1=1), so the placeholder always holds a valid
            // expression and every task is returned.
            if (conditions.Count == 0)
                conditions.Add(" (1=1) ");

            return getTasks("core.getTasks",
                    new Dictionary<string, object> { { "$WHERE$", string.Join(" AND ", conditions) } })
                .ToList().ToArray();
        }

        /// <summary>
        /// Claims up to maxNextTasksCount times currentNextTaskFactor tasks for the site and marks
        /// them running, then sorts them by their stored previous result. The organizationId
        /// argument is not sent (the command always gets 0); it is only passed on when the method
        /// calls itself. Returns an empty array when the execution plan refuses new tasks for the
        /// site.
        /// </summary>
        public TaskConfigurationData[] GetNextTasksAndMarkAsExecuting(int organizationId, int siteId, int maxNextTasksCount)
        {
            if (!executionPlan.AllowNextTasks(siteId))
                return Array.Empty<TaskConfigurationData>();
            var result = getTasks("core.getNextTaskAndMarkAsRunning",
                new Dictionary<string, object>
                {
                    { "@MaxTaskCount", maxNextTasksCount * currentNextTaskFactor },
                    { "@OrganizationId", 0 },
                    { "@SiteId", siteId },
                    { "@UtcNow", currentTime.GetCurrentUtcTime() }
                }).ToList();

            int nextTaskCount = result.Count;
            // Iterates over a copy because handled tasks are removed from result. A task with
            // neither a succeeded state nor errors really starts executing and is kept. A task
            // carrying errors is finished as failed. A succeeded task is marked finished directly.
            // The last two are both removed.
            foreach (var taskConfiguration in result.ToArray())
            {
                if ((taskConfiguration.PreviousResult?.TaskState ?? 0) != TaskStates.Succeeded &&
                    !(taskConfiguration.PreviousResult?.Errors.Length > 0))
                {
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskExecuting(taskConfiguration);
                    continue;
                }
                if (taskConfiguration.PreviousResult?.Errors.Length > 0)
                {
                    taskConfiguration.PreviousResult.TaskState = TaskStates.Failed;
                    FinishTask(taskConfiguration, taskConfiguration.PreviousResult);
                    result.Remove(taskConfiguration);
                    continue;
                }
                taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskSucceeded(taskConfiguration);
                markTask("core.markTaskAsFinished", taskConfiguration, taskConfiguration.PreviousResult,
                    new Dictionary<string, object> { { "@ErrorMessages", Array.Empty<string>() } });
                result.Remove(taskConfiguration);
            }

            // Every returned task was already done, so the batch size grows and the query runs
            // again. For example, max 5 with factor 1 returns 5 succeeded tasks; factor becomes 2
            // and the retry asks for 10. Recursion stops once a query returns nothing or keeps at
            // least one task.
            if (result.Count == 0 && nextTaskCount > 0)
            {
                currentNextTaskFactor = Math.Min(currentNextTaskFactor + 1, 10);
                return GetNextTasksAndMarkAsExecuting(organizationId, siteId, maxNextTasksCount);
            }
            // More usable tasks came back than asked for, so the factor drops by one. For example,
            // factor 3 with max 5 asks for 15; 8 kept tasks lower it to 2. All 8 are still
            // returned.
            if (result.Count > maxNextTasksCount)
                currentNextTaskFactor = Math.Max(currentNextTaskFactor - 1, 1);

            // The message lambda, with its JSON serialization of every task, is only evaluated
            // when dumping is enabled.
            if (result.Count > 0)
                dumpTables("GetNextTasksAndMarkAsRunning",
                    () => $"next tasks count = {result.Count}{(result.Count > 0 ? Environment.NewLine + "  - " : string.Empty)}{string.Join(Environment.NewLine + "  - ", result.Select(JsonConvert.SerializeObject))}{(result.Count == 0 ? string.Empty : Environment.NewLine + "    ============================================================================")}");

            return result.ToArray();
        }

        /// <summary>
        /// Stamps the given tasks with the current UTC time and returns the ids the command reports
        /// back. Any result other than exactly one table yields an empty array. The first column
        /// must hold a long, because it is cast directly.
        /// </summary>
        public long[] MarkTasksAsAlive(long[] taskIds)
        {
            using var taskIdList = queryTasks("core.markTaskAsAlive",
                new Dictionary<string, object>
                {
                    { "@TaskIds", taskIds },
                    { "@UtcNow", currentTime.GetCurrentUtcTime() }
                });
            return taskIdList.Tables.Count == 1
                ? taskIdList.Tables[0].Rows.Cast<DataRow>().Select(dr => (long)dr[0]).ToArray()
                : Array.Empty<long>();
        }

        /// <summary>
        /// Counts the call for statistics. It then lets the workflow add child tasks and stores the
        /// task as paused, finished or failed according to taskResult.TaskState. Any exception from
        /// the child-task step is logged and rethrown before the state switch runs.
        /// </summary>
        public void FinishTask(TaskConfigurationData taskConfiguration, TaskResultData taskResult)
        {
            Interlocked.Increment(ref finishedTaskCount);
            TaskConfigurationData[]? childConfigs = null;
            // Only SUCCEEDED, PAUSED or EXECUTING (a first pass that comes back) results may spawn
            // child tasks. If a task gains children, it is stored as paused rather than finished.
            if (taskResult.TaskState is TaskStates.Succeeded or TaskStates.Paused or TaskStates.Executing)
                try
                {
                    // The workflow for the result's type must exist, since its return value is
                    // used without a null check. Children get the result's TaskId as parent and
                    // are saved before the parent is marked paused.
                    childConfigs = taskWorkflowRegistry.GetTaskWorkflow(taskResult.TaskTypeId)
                        .GetChildTasks(ServiceManager, taskConfiguration, taskResult);
                    if (childConfigs?.Length > 0)
                    {
                        foreach (var childConfig in childConfigs)
                            childConfig.ParentTaskId = taskResult.TaskId;
                        SaveNewTasks(childConfigs);
                    }
                    // Paused and Executing results are always stored as paused, even without
                    // children. A Succeeded result is stored as paused only when it spawned
                    // children.
                    if (taskResult.TaskState is TaskStates.Paused or TaskStates.Executing || childConfigs?.Length > 0)
                    {
                        taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskPaused(taskConfiguration);
                        markTask("core.markTaskAsPaused", taskConfiguration, taskResult);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex.ToString());
                    throw;
                }
            // Executing and Paused were already stored above, so they only dump, and dump failures
            // are ignored. Any other state, such as Waiting or Unknown, is only logged, and
            // nothing is stored.
            switch (taskResult.TaskState)
            {
                case TaskStates.Executing:
                case TaskStates.Paused:
                    try
                    {
                        dumpTables("FinishTask", () => $"paused task ids = {taskResult.TaskId}");
                    }
                    catch
                    {
                    }
                    break;
                case TaskStates.Succeeded:
                {
                    // A succeeded task with children stays paused, as marked above. Only a
                    // childless one asks the workflow for follow-up tasks, fires OnTaskSucceeded,
                    // is stored as finished with no error messages and sends its optional finish
                    // notification.
                    if (childConfigs == null || childConfigs.Length == 0)
                    {
                        var nextConfigurations =
                            taskWorkflowRegistry.GetTaskWorkflow(taskResult.TaskTypeId).GetNextTasks(ServiceManager,
                                taskConfiguration, taskResult) ?? Array.Empty<TaskConfigurationData>();
                        if (nextConfigurations.Length > 0)
                            SaveNewTasks(nextConfigurations);

                        taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskSucceeded(taskConfiguration);
                        markTask("core.markTaskAsFinished", taskConfiguration, taskResult,
                            new Dictionary<string, object> { { "@ErrorMessages", Array.Empty<string>() } });
                        if (!string.IsNullOrEmpty(taskConfiguration.FinishedNotifyMessage))
                            notifyService.BroadcastNotify(taskConfiguration.FinishedNotifyMessage, taskConfiguration);
                    }
                    dumpTables("FinishTask", () => $"finished & saved task id = {taskResult.TaskId}");
                    return;
                }
                case TaskStates.Failed:
                {
                    // A failed result always carries at least one error, so the stored record
                    // shows a failure reason. Follow-up tasks are still requested, so a workflow
                    // can continue after a failure.
                    if (taskResult.Errors.Length == 0)
                        taskResult.Errors = new[] { "Unspecified failure".ToLanguageString() };

                    var nextConfigurations =
                        taskWorkflowRegistry.GetTaskWorkflow(taskResult.TaskTypeId).GetNextTasks(ServiceManager,
                            taskConfiguration, taskResult);
                    if (nextConfigurations?.Length > 0)
                        SaveNewTasks(nextConfigurations);

                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskFailed(taskConfiguration);
                    markTask("core.markTaskAsFinished", taskConfiguration, taskResult,
                        new Dictionary<string, object>
                        {
                            {
                                "@ErrorMessages",
                                taskResult.Errors.Select(error =>
                                    objectSerializer.Serialize(error, true)).ToArray()
                            }
                        });
                    dumpTables("FinishTask", () => $"failed task id = {taskResult.TaskId}");
                    return;
                }
                default:
                    LogError($"Illegal finished state for task {taskResult.TaskId}: {taskResult.TaskState}");
                    break;
            }
        }


        /// <summary>
        /// Handlers see each task through OnTaskSaving before the insert. Any change they make is
        /// therefore part of the JSON the table converter writes. The whole array is inserted with
        /// one core.saveNewTasks call through the table parameter registered in Register. The
        /// timestamp is taken before saving, and it decides which tasks count as scheduled for
        /// later.
        /// </summary>
        public void SaveNewTasks(TaskConfigurationData[] taskConfigurations)
        {
            var now = currentTime.GetCurrentUtcTime();
            foreach (var tc in taskConfigurations)
                taskEventHandlerRegistry.GetTaskEventHandler(tc.TaskTypeId)?.OnTaskSaving(tc);

            using var taskIdList = queryTasks("core.saveNewTasks",
                new Dictionary<string, object> { { "@Tasks", taskConfigurations } });
            lock (newTaskTypeCounts)
            {
                foreach (var tc in taskConfigurations)
                    if (newTaskTypeCounts.ContainsKey(tc.TaskTypeId))
                        newTaskTypeCounts[tc.TaskTypeId]++;
                    else
                        newTaskTypeCounts[tc.TaskTypeId] = 1;
            }

            // The returned ids are read from the _id column of the first table and used only for
            // the dump text.
            var taskIds = taskIdList.Tables[0].Rows.Cast<DataRow>().Select(dr => (long)dr["_id"]).ToArray();
            dumpTables("SaveNewTasks", () => "new task ids: " + string.Join(", ", taskIds));

            // The distinct sites are queued for the next tasks-waiting broadcast, and the total
            // feeds the new-task rate.
            lock (newTaskSiteIds)
                foreach (int siteId in taskConfigurations.Select(tc => tc.SiteId).Distinct())
                    newTaskSiteIds.Add(siteId);
            Interlocked.Add(ref newTaskCount, taskConfigurations.Length);

            // Only tasks scheduled after the moment the save began produce a pipeline-scheduled
            // broadcast, one per task, carrying its ContextId.
            foreach (var taskConfig in taskConfigurations.Where(tc => tc.ScheduledTime > now))
                notifyService.BroadcastNotify("welvanix.taskPipelines.taskPipelineScheduled", taskConfig.ContextId);
        }

        /// <summary>
        /// Overwrites the schedule time, priority and full serialized configuration of an existing
        /// task. The schedule-changed broadcast is sent after the lock is released.
        /// </summary>
        public void UpdateTask(TaskConfigurationData taskConfiguration)
        {
            lock (taskAccess)
                dataBaseCommandExecution.ExecuteCommand("core.updateTask",
                    new Dictionary<string, object>
                    {
                        { "@TaskId", taskConfiguration.Id },
                        { "@ScheduledTime", taskConfiguration.ScheduledTime.GetSqlTime() },
                        { "@Priority", Convert.ToInt32(taskConfiguration.Priority) },
                        { "@Configuration", objectSerializer.Serialize(taskConfiguration, true) }
                    });
            notifyService.BroadcastNotify("welvanix.taskSchedules.taskScheduleChanged", taskConfiguration.ContextId);
        }

        /// <summary>
        /// A parent id of 0 selects root tasks, matching the _parent_task_id=0 filter used in
        /// GetTasks. The dump runs while taskAccess is still held.
        /// </summary>
        public void DeleteWaitingRootTasks(Guid contextId)
        {
            lock (taskAccess)
            {
                dataBaseCommandExecution.ExecuteCommand("core.deleteWaitingRootTask",
                    new Dictionary<string, object> { { "@ParentTaskId", 0L }, { "@ContextId", contextId } });
                dumpTables("DeleteWaitingRootTask",
                    () => $"deleting waiting root task for context = {contextId}");
            }
            notifyService.BroadcastNotify("welvanix.taskPipelines.taskPipelineDeleted", contextId);
        }

        /// <summary>
        /// The active root task is looked up before the delete, because it can no longer be read
        /// afterwards. A paused root task is preferred over an executing one. Any continuation
        /// tasks are saved after the delete command, so that command does not remove them.
        /// </summary>
        public void DeleteActiveContextTasks(Guid contextId)
        {
            LogDebug($"Deleting all tasks for context {contextId} ...");

            var activeTask = GetTasks(taskStates: new[] { TaskStates.Paused }, contextIds: new[] { contextId }, onlyRootTasks: true).FirstOrDefault()
                ?? GetTasks(taskStates: new[] { TaskStates.Executing }, contextIds: new[] { contextId }, onlyRootTasks: true).FirstOrDefault();

            // Remove pipeline tasks
            using var taskIdList = queryTasks("core.deleteActiveTaskByContextId", new Dictionary<string, object> { { "@ContextId", contextId } });

            // Handle any pipeline continuation when aborting task pipelines
            if (activeTask?.Parameter is ITaskScheduleSeries)
            {
                // A synthetic Unknown result stands in for the aborted run. It lets a schedule
                // series workflow decide on its next tasks through the normal GetNextTasks path.
                activeTask.PreviousResult = new()
                {
                    TaskTypeId = activeTask.TaskTypeId,
                    TaskState = TaskStates.Unknown,
                };
                var nextConfigurations = taskWorkflowRegistry.GetTaskWorkflow(activeTask.TaskTypeId).GetNextTasks(ServiceManager, activeTask, activeTask.PreviousResult) ?? Array.Empty<TaskConfigurationData>();
                if (nextConfigurations.Length > 0)
                    SaveNewTasks(nextConfigurations);
            }

            var taskStates = new Dictionary<long, int>();
            // Maps each deleted task id to the state of the table it came from. If an id appears
            // in several tables, the later table wins.
            void dt(System.Data.DataTable table, int taskState)
            {
                foreach (System.Data.DataRow dr in table.Rows)
                    taskStates[this.CastValue<long>(dr["_id"])] = taskState;
            }

            // The delete command's result has six tables: ids for Waiting, Executing, Paused,
            // Succeeded and Failed, then the deleted rows with their JSON. The order here must
            // match it.
            dt(taskIdList.Tables[0], TaskStates.Waiting);
            dt(taskIdList.Tables[1], TaskStates.Executing);
            dt(taskIdList.Tables[2], TaskStates.Paused);
            dt(taskIdList.Tables[3], TaskStates.Succeeded);
            dt(taskIdList.Tables[4], TaskStates.Failed);
            // OnTaskDeleted fires only for deleted rows whose id also appears in one of the five
            // state tables. The id and parent id come from the row, not from the JSON.
            foreach (DataRow dr in taskIdList.Tables[5].Rows)
            {
                var tc = objectSerializer.Deserialize<TaskConfigurationData>(this.CastValue<string>(dr["_json"]), true);
                tc.Id = this.CastValue<long>(dr["_id"]);
                tc.ParentTaskId = this.CastValue<long>(dr["_parent_id"]);
                if (taskStates.TryGetValue(tc.Id, out var taskState))
                    taskEventHandlerRegistry.GetTaskEventHandler(tc.TaskTypeId)?.OnTaskDeleted(tc, taskState);
            }

            dumpTables("DeleteActiveContextTasks", () => $"deleting active tasks for context = {contextId}");
        }

        public TaskConfigurationData[] GetChildTaskConfigurations(long taskId)
        {
            return getTasks("core.getTasksByParentTaskId", new Dictionary<string, object> { { "@ParentTaskId", taskId } });
        }

        /// <summary>
        /// Stores the result on the configuration before serializing it, so the saved JSON includes
        /// it. The caller's parameter dictionary is filled in place. Any site ids in the first
        /// returned table are queued for the next tasks-waiting broadcast.
        /// </summary>
        private void markTask(string sqlCommandId, TaskConfigurationData taskConfiguration, TaskResultData taskResult,
            Dictionary<string, object>? optionalParameters = null)
        {
            taskConfiguration.PreviousResult = taskResult;
            var parameters = optionalParameters ?? new Dictionary<string, object>();
            parameters["@TaskId"] = taskConfiguration.Id;
            parameters["@ParentTaskId"] = taskConfiguration.ParentTaskId;
            parameters["@Priority"] = (int)taskConfiguration.Priority;
            parameters["@UtcNow"] = currentTime.GetCurrentUtcTime();
            parameters["@OrganizationId"] = taskConfiguration.OrganizationId;
            parameters["@SiteId"] = taskConfiguration.SiteId;
            parameters["@JSON"] = objectSerializer.Serialize(taskConfiguration, true);
            parameters["@RemoveThisTask"] = taskResult.RemoveThisTasks;
            using var ds = queryTasks(sqlCommandId, parameters);
            if (ds.Tables.Count > 0)
                lock (newTaskSiteIds)
                    foreach (DataRow dr in ds.Tables[0].Rows)
                        newTaskSiteIds.Add(this.CastValue<int>(dr["_site_id"]));
        }

        protected override void Register()
        {
            base.Register();
            // Converts a TaskConfigurationData array into the Tasks table value. The order of
            // values in Rows.Add must match the column order defined here, and _json holds each
            // whole configuration serialized.
            commandCollection.RegisterTableParameterType(string.Empty, "tasks.TaskConfigTableType", value =>
            {
                var taskConfigurations = (TaskConfigurationData[])value;
                var table = new DataTable("Tasks");
                table.Columns.AddRange([
                    new DataColumn("_id", typeof(long)),
                    new DataColumn("_parent_task_id", typeof(long)),
                    new DataColumn("_context_id", typeof(Guid)),
                    new DataColumn("_scheduled_time", typeof(DateTime)),
                    new DataColumn("_priority", typeof(int)),
                    new DataColumn("_organization_id", typeof(int)),
                    new DataColumn("_site_id", typeof(int)),
                    new DataColumn("_json", typeof(string))
                ]);
                foreach (var tc in taskConfigurations)
                    table.Rows.Add(tc.Id, tc.ParentTaskId, tc.ContextId, tc.ScheduledTime.GetSqlTime(), (int)tc.Priority, tc.OrganizationId,
                        tc.SiteId, objectSerializer.Serialize(tc, true));
                return table;
            });
        }

        protected override void Activate()
        {
            base.Activate();
            // Runs onSecondChanged at an interval of 1. The returned id is kept for Deactivate.
            intervalElapsedHandlerId = intervalElapsedService.RegisterIntervalElapsedHandler(1, onSecondChanged);
        }

        protected override void Deactivate()
        {
            intervalElapsedService.UnregisterIntervalElapsedHandler(intervalElapsedHandlerId);
            base.Deactivate();
        }

        /// <summary>
        /// On each tick it takes the queued site ids. When at least ten seconds have passed since
        /// the last maintenance, it also reschedules dead tasks and logs throughput. At the end it
        /// broadcasts the collected sites once.
        /// </summary>
        private void onSecondChanged(DateTime lastIntervalTime, DateTime now)
        {
            // send updated sites
            HashSet<int>? onlineSites = null;
            lock (newTaskSiteIds)
            {
                if (newTaskSiteIds.Count > 0)
                {
                    // The sites are copied and cleared under the lock, so ids added during the
                    // broadcast wait for the next tick instead of being lost.
                    onlineSites = new HashSet<int>(newTaskSiteIds);
                    newTaskSiteIds.Clear();
                }
            }

            if (now >= nextTaskMaintenanceTime)
            {
                try
                {
                    onlineSites ??= new HashSet<int>();
                    // Tasks whose alive time is more than two minutes old are rescheduled by the
                    // command. Each returned row fires OnTaskRescheduled, and its site joins the
                    // broadcast.
                    using (var ds = queryTasks("core.rescheduleDeadTasks",
                        new Dictionary<string, object> { { "@DeadTaskTime", now.Subtract(TimeSpan.FromMinutes(2)) } }))
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            var taskConfiguration = objectSerializer.Deserialize<TaskConfigurationData>(this.CastValue<string>(dr["_json"])!, true);
                            taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskRescheduled(taskConfiguration);
                            onlineSites.Add(this.CastValue<int>(dr["_site_id"]));
                        }
                    }

                    // Rates are computed over the real time since the last maintenance. For
                    // example, 50 new tasks over 10 seconds gives 5 tasks/sec. The counters are
                    // swapped to zero atomically, so increments made during logging count toward
                    // the next interval.
                    if (lastTaskMaintenanceTime > DateTime.MinValue)
                    {
                        long newTaskCount = Interlocked.Exchange(ref this.newTaskCount, 0);
                        long finishedTaskCount = Interlocked.Exchange(ref this.finishedTaskCount, 0);
                        double newTasksPerSecond = newTaskCount / now.Subtract(lastTaskMaintenanceTime).TotalSeconds;
                        double finishedTasksPerSecond = finishedTaskCount / now.Subtract(lastTaskMaintenanceTime).TotalSeconds;
                        if (newTaskCount != 0 || newTasksPerSecond != 0 || finishedTaskCount != 0 ||
                            finishedTasksPerSecond != 0)
                            lock (newTaskTypeCounts)
                            {
                                LogDebug(
                                    $"Task statistics: New = {newTaskCount} ({newTasksPerSecond} tasks/sec), Finished = {finishedTaskCount} ({finishedTasksPerSecond} tasks/sec){Environment.NewLine}{JsonConvert.SerializeObject(newTaskTypeCounts)}");
                                newTaskTypeCounts.Clear();
                            }
                    }
                }
                catch
                {
                    /* just continue with broadcasting */
                }

                // These assignments sit outside the try, so a failed maintenance still waits the
                // next ten seconds instead of retrying on every tick.
                lastTaskMaintenanceTime = now;
                nextTaskMaintenanceTime = now.AddSeconds(10);
            }

            if (onlineSites?.Count > 0)
                notifyService.BroadcastNotify("welvanix.tasks.tasksWaiting", onlineSites.ToArray());
        }

        /// <summary>
        /// The lock covers only the query. The caller owns the returned DataSet and disposes it.
        /// </summary>
        private DataSet queryTasks(string queryCommandId, Dictionary<string, object> parameters)
        {
            lock (taskAccess)
            {
                return dataBaseCommandExecution.QueryCommand(queryCommandId, parameters);
            }
        }

        /// <summary>
        /// Table 1 holds error messages keyed by task id and table 0 the task rows. Errors are
        /// grouped first and then placed on each task's PreviousResult. A row that cannot be read,
        /// or that has no PreviousResult to take its errors, or that repeats an id, is logged and
        /// skipped. In the duplicate case the first row is kept. A failing query yields an empty
        /// array instead of an exception.
        /// </summary>
        private TaskConfigurationData[] getTasks(string queryCommandId, Dictionary<string, object> parameters)
        {
            try
            {
                using var ds = queryTasks(queryCommandId, parameters);

                var taskLogs = new Dictionary<long, List<LanguageStringData>>();
                foreach (DataRow dr in ds.Tables[1].Rows)
                {
                    var id = (long)dr["_task_id"];
                    var error = objectSerializer.Deserialize<LanguageStringData>((string)dr["_error_message"], true);
                    if (!taskLogs.TryGetValue(id, out var log))
                    {
                        log = new List<LanguageStringData>();
                        taskLogs[id] = log;
                    }

                    log.Add(error);
                }

                var result = new Dictionary<long, TaskConfigurationData>();
                foreach (DataRow dr in ds.Tables[0].Rows)
                    try
                    {
                        var json = (string)dr["_json"];
                        var configuration = objectSerializer.Deserialize<TaskConfigurationData>(json, true);
                        configuration.Id = (long)dr["_id"];
                        if (taskLogs.TryGetValue(configuration.Id, out var log))
                            configuration.PreviousResult.Errors = log.ToArray();

                        result.Add(configuration.Id, configuration);
                    }
                    catch (Exception ex)
                    {
                        LogWarning(ex.GetType().ToString());
                        LogError(ex.Message);
                    }

                return result.Values.ToArray();
            }
            catch (Exception ex)
            {
                LogError("Error while getting tasks for command " + queryCommandId + ": " + ex.Message);
                return Array.Empty<TaskConfigurationData>();
            }
        }

        private void dumpTables(string method, Func<string> text)
        {
            lock (taskDumpAccess)
            {
                // The configuration flag is read again only when more than 30 seconds have passed
                // since the last read. Calls in between reuse the cached value.
                if (lastTaskDumpEnabledTime.AddSeconds(30) < currentTime.GetCurrentUtcTime())
                {
                    lastTaskDumpEnabledTime = currentTime.GetCurrentUtcTime();
                    taskDumpEnabled = applicationConfiguration.GetValue("storages.taskConfiguration.taskDumpEnabled", false);
                }

                if (taskDumpEnabled)
                {
                    using var ds = dataBaseCommandExecution.QueryCommand("core.dumpTasks",
                        new Dictionary<string, object>());
                    var sb = new System.Text.StringBuilder();
                    // Labels are given to result tables by position, in the order the dump command
                    // returns them. The caller's text is only built here, once dumping is enabled.
                    string[] tables = { "Data", "Waiting", "Running", "Paused", "Succeeded" };
                    int t = 0;
                    sb.AppendLine("################################################################################");
                    sb.AppendLine(method + ": " + text());
                    foreach (System.Data.DataTable table in ds.Tables)
                    {
                        sb.AppendLine("  + " + tables[t++]);
                        sb.AppendLine("    " +
                                      string.Join(", ", table.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                        foreach (DataRow row in table.Rows)
                            sb.AppendLine("    " + string.Join(", ", row.ItemArray));
                        sb.AppendLine(
                            "    ----------------------------------------------------------------------------");
                    }

                    sb.AppendLine("################################################################################");
                    LogDebug(sb.ToString());
                }
            }
        }
    }
}
