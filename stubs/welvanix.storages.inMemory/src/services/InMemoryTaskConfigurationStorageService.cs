// Stand-in for SQL Server: the task storage in memory, in place of 019's MsSqlTaskConfigurationStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.timer;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Tasks with their state (waiting, executing, paused, succeeded, failed). The flow is the MS-SQL storage's: a task
    /// that gains children waits paused until none of them is active any more and is then waiting again; executing
    /// tasks not kept alive for two minutes are waiting again; sites with waiting tasks are announced every second.
    /// </summary>
    public sealed class InMemoryTaskConfigurationStorageService : InMemoryStorageService, ITaskConfigurationStorage
    {
        private sealed class TaskEntry
        {
            public TaskConfigurationData Task;
            public int State;
            public DateTime AliveTime;
        }

        private static readonly int[] activeStates = { TaskStates.Waiting, TaskStates.Executing, TaskStates.Paused };
        private readonly Dictionary<long, TaskEntry> tasks = new Dictionary<long, TaskEntry>();
        private readonly HashSet<int> newTaskSiteIds = new HashSet<int>();
        private int currentNextTaskFactor = 1;
        private DateTime nextTaskMaintenanceTime = DateTime.MinValue;
        private int intervalElapsedHandlerId;

        [InjectedService(RunLevel.Load)] private ITaskWorkflowRegistry taskWorkflowRegistry;
        [InjectedService(RunLevel.Load)] private ITaskEventHandlerRegistry taskEventHandlerRegistry;
        [InjectedService(RunLevel.Load)] private IExecutionPlan executionPlan;
        [InjectedService(RunLevel.Activate)] private IIntervalElapsed intervalElapsed;

        protected override string[] ServiceNames { get; } = { "welvanix.services.tasks.storage.configuration" };

        /// <summary>Each given filter narrows the result; each given state must be the task's state.</summary>
        public TaskConfigurationData[] GetTasks(long[] taskIds = null, int[] taskStates = null, int[] siteIds = null, Guid[] contextIds = null, bool onlyRootTasks = false)
        {
            lock (access)
                return tasks.Values.Where(entry => (taskIds == null || taskIds.Contains(entry.Task.Id))
                        && (contextIds == null || contextIds.Contains(entry.Task.ContextId))
                        && (siteIds == null || siteIds.Length == 0 || siteIds.Contains(entry.Task.SiteId))
                        && (!onlyRootTasks || entry.Task.ParentTaskId == TaskConfigurationData.RootParentId)
                        && (taskStates == null || taskStates.All(taskState => taskState == entry.State)))
                    .Select(entry => entry.Task).ToArray();
        }

        public TaskConfigurationData[] GetNextTasksAndMarkAsExecuting(int organizationId, int siteId, int maxNextTasksCount)
        {
            if (!executionPlan.AllowNextTasks(siteId))
                return Array.Empty<TaskConfigurationData>();

            var now = currentTime.GetCurrentUtcTime();
            List<TaskConfigurationData> result;
            lock (access)
            {
                // Due tasks of the site, the lowest priority value first.
                var next = tasks.Values.Where(entry => entry.State == TaskStates.Waiting && entry.Task.SiteId == siteId && entry.Task.ScheduledTime <= now)
                    .OrderBy(entry => entry.Task.Priority).ThenBy(entry => entry.Task.ScheduledTime).ThenBy(entry => entry.Task.Id)
                    .Take(maxNextTasksCount * currentNextTaskFactor).ToList();
                next.ForEach(entry => { entry.State = TaskStates.Executing; entry.AliveTime = now; });
                result = next.Select(entry => entry.Task).ToList();
            }

            var nextTaskCount = result.Count;
            foreach (var taskConfiguration in result.ToArray())
            {
                if ((taskConfiguration.PreviousResult?.TaskState ?? 0) != TaskStates.Succeeded && !(taskConfiguration.PreviousResult?.Errors.Length > 0))
                {
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskExecuting(taskConfiguration);
                    continue;
                }

                // A resumed task whose run failed or succeeded before is finished here and not handed out.
                if (taskConfiguration.PreviousResult.Errors.Length > 0)
                {
                    taskConfiguration.PreviousResult.TaskState = TaskStates.Failed;
                    FinishTask(taskConfiguration, taskConfiguration.PreviousResult);
                }
                else
                {
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskSucceeded(taskConfiguration);
                    markTask(TaskStates.Succeeded, taskConfiguration, taskConfiguration.PreviousResult);
                }
                result.Remove(taskConfiguration);
            }

            if (result.Count == 0 && nextTaskCount > 0)
            {
                currentNextTaskFactor = Math.Min(currentNextTaskFactor + 1, 10);
                return GetNextTasksAndMarkAsExecuting(organizationId, siteId, maxNextTasksCount);
            }
            if (result.Count > maxNextTasksCount)
                currentNextTaskFactor = Math.Max(currentNextTaskFactor - 1, 1);
            return result.ToArray();
        }

        /// <summary>Returns the ids of the tasks that are still executing; the engine cancels the others.</summary>
        public long[] MarkTasksAsAlive(long[] taskIds)
        {
            var now = currentTime.GetCurrentUtcTime();
            lock (access)
            {
                var aliveTaskIds = taskIds.Where(taskId => tasks.TryGetValue(taskId, out var entry) && entry.State == TaskStates.Executing).ToArray();
                foreach (var taskId in aliveTaskIds)
                    tasks[taskId].AliveTime = now;
                return aliveTaskIds;
            }
        }

        public void FinishTask(TaskConfigurationData taskConfiguration, TaskResultData taskResult)
        {
            TaskConfigurationData[] childConfigs = null;
            // An executing result (a first pass that comes back) pauses like a paused one.
            if (taskResult.TaskState is TaskStates.Succeeded or TaskStates.Paused or TaskStates.Executing)
            {
                childConfigs = taskWorkflowRegistry.GetTaskWorkflow(taskResult.TaskTypeId).GetChildTasks(ServiceManager, taskConfiguration, taskResult);
                if (childConfigs?.Length > 0)
                {
                    foreach (var childConfig in childConfigs)
                        childConfig.ParentTaskId = taskResult.TaskId;
                    SaveNewTasks(childConfigs);
                }
                if (taskResult.TaskState is TaskStates.Paused or TaskStates.Executing || childConfigs?.Length > 0)
                {
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskPaused(taskConfiguration);
                    markTask(TaskStates.Paused, taskConfiguration, taskResult);
                }
            }

            switch (taskResult.TaskState)
            {
                case TaskStates.Executing:
                case TaskStates.Paused:
                    return;
                case TaskStates.Succeeded:
                    if (childConfigs?.Length > 0)
                        return;
                    saveNextTasks(taskConfiguration, taskResult);
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskSucceeded(taskConfiguration);
                    markTask(TaskStates.Succeeded, taskConfiguration, taskResult);
                    if (!string.IsNullOrEmpty(taskConfiguration.FinishedNotifyMessage))
                        notification.BroadcastNotify(taskConfiguration.FinishedNotifyMessage, taskConfiguration);
                    return;
                case TaskStates.Failed:
                    if (taskResult.Errors.Length == 0)
                        taskResult.Errors = new[] { "Unspecified failure".ToLanguageString() };
                    saveNextTasks(taskConfiguration, taskResult);
                    taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskFailed(taskConfiguration);
                    markTask(TaskStates.Failed, taskConfiguration, taskResult);
                    return;
                default:
                    LogError($"Illegal finished state for task {taskResult.TaskId}: {taskResult.TaskState}");
                    return;
            }
        }

        public void SaveNewTasks(TaskConfigurationData[] taskConfigurations)
        {
            var now = currentTime.GetCurrentUtcTime();
            foreach (var taskConfiguration in taskConfigurations)
                taskEventHandlerRegistry.GetTaskEventHandler(taskConfiguration.TaskTypeId)?.OnTaskSaving(taskConfiguration);

            foreach (var taskConfiguration in taskConfigurations)
                taskConfiguration.Id = NextId("tasks.tasks");
            lock (access)
                foreach (var taskConfiguration in taskConfigurations)
                {
                    tasks[taskConfiguration.Id] = new TaskEntry { Task = taskConfiguration, State = TaskStates.Waiting };
                    newTaskSiteIds.Add(taskConfiguration.SiteId);
                }

            foreach (var taskConfiguration in taskConfigurations.Where(taskConfiguration => taskConfiguration.ScheduledTime > now))
                notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineScheduled", taskConfiguration.ContextId);
        }

        public void UpdateTask(TaskConfigurationData taskConfiguration)
        {
            lock (access)
                if (tasks.TryGetValue(taskConfiguration.Id, out var entry))
                    entry.Task = taskConfiguration;
            notification.BroadcastNotify("welvanix.taskSchedules.taskScheduleChanged", taskConfiguration.ContextId);
        }

        public void DeleteWaitingRootTasks(Guid contextId)
        {
            lock (access)
                foreach (var entry in tasks.Values.Where(entry => entry.State == TaskStates.Waiting && entry.Task.ParentTaskId == TaskConfigurationData.RootParentId && entry.Task.ContextId == contextId).ToArray())
                    tasks.Remove(entry.Task.Id);
            notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineDeleted", contextId);
        }

        public void DeleteActiveContextTasks(Guid contextId)
        {
            var activeTask = GetTasks(taskStates: new[] { TaskStates.Paused }, contextIds: new[] { contextId }, onlyRootTasks: true).FirstOrDefault()
                ?? GetTasks(taskStates: new[] { TaskStates.Executing }, contextIds: new[] { contextId }, onlyRootTasks: true).FirstOrDefault();

            TaskEntry[] deleted;
            lock (access)
            {
                deleted = tasks.Values.Where(entry => entry.Task.ContextId == contextId).ToArray();
                foreach (var entry in deleted)
                    tasks.Remove(entry.Task.Id);
            }

            // An aborted series plans its next run.
            if (activeTask?.Parameter is ITaskScheduleSeries)
            {
                activeTask.PreviousResult = new TaskResultData { TaskTypeId = activeTask.TaskTypeId, TaskState = TaskStates.Unknown };
                saveNextTasks(activeTask, activeTask.PreviousResult);
            }

            foreach (var entry in deleted)
                taskEventHandlerRegistry.GetTaskEventHandler(entry.Task.TaskTypeId)?.OnTaskDeleted(entry.Task, entry.State);
        }

        public TaskConfigurationData[] GetChildTaskConfigurations(long taskId)
        {
            lock (access)
                return tasks.Values.Where(entry => entry.Task.ParentTaskId == taskId).Select(entry => entry.Task).ToArray();
        }

        protected override void Activate()
        {
            base.Activate();
            intervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(1, onSecondChanged);
        }

        protected override void Deactivate()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalElapsedHandlerId);
            base.Deactivate();
        }

        private void saveNextTasks(TaskConfigurationData taskConfiguration, TaskResultData taskResult)
        {
            var nextConfigurations = taskWorkflowRegistry.GetTaskWorkflow(taskResult.TaskTypeId).GetNextTasks(ServiceManager, taskConfiguration, taskResult);
            if (nextConfigurations?.Length > 0)
                SaveNewTasks(nextConfigurations);
        }

        /// <summary>
        /// Stores the result with the task in its new state. A finished task that asks for it is removed with its
        /// children; a paused parent with no active child left is waiting again.
        /// </summary>
        private void markTask(int taskState, TaskConfigurationData taskConfiguration, TaskResultData taskResult)
        {
            taskConfiguration.PreviousResult = taskResult;
            lock (access)
            {
                if (!tasks.TryGetValue(taskConfiguration.Id, out var entry))
                    return;
                entry.Task = taskConfiguration;
                entry.State = taskState;
                if (taskState != TaskStates.Paused && taskResult.RemoveThisTasks)
                    remove(taskConfiguration.Id);
                resume(taskState == TaskStates.Paused ? taskConfiguration.Id : taskConfiguration.ParentTaskId);
            }
        }

        private void remove(long taskId)
        {
            tasks.Remove(taskId);
            foreach (var child in tasks.Values.Where(entry => entry.Task.ParentTaskId == taskId).ToArray())
                remove(child.Task.Id);
        }

        private void resume(long taskId)
        {
            if (tasks.TryGetValue(taskId, out var entry) && entry.State == TaskStates.Paused
                && !tasks.Values.Any(child => child.Task.ParentTaskId == taskId && activeStates.Contains(child.State)))
            {
                entry.State = TaskStates.Waiting;
                newTaskSiteIds.Add(entry.Task.SiteId);
            }
        }

        private void onSecondChanged(DateTime lastIntervalTime, DateTime now)
        {
            int[] sites;
            TaskEntry[] dead = Array.Empty<TaskEntry>();
            lock (access)
            {
                // Every 10 seconds executing tasks that were not kept alive for two minutes are waiting again.
                if (now >= nextTaskMaintenanceTime)
                {
                    dead = tasks.Values.Where(entry => entry.State == TaskStates.Executing && entry.AliveTime < now.AddMinutes(-2)).ToArray();
                    foreach (var entry in dead)
                    {
                        entry.State = TaskStates.Waiting;
                        newTaskSiteIds.Add(entry.Task.SiteId);
                    }
                    nextTaskMaintenanceTime = now.AddSeconds(10);
                }
                sites = newTaskSiteIds.ToArray();
                newTaskSiteIds.Clear();
            }

            foreach (var entry in dead)
                taskEventHandlerRegistry.GetTaskEventHandler(entry.Task.TaskTypeId)?.OnTaskRescheduled(entry.Task);
            if (sites.Length > 0)
                notification.BroadcastNotify("welvanix.tasks.tasksWaiting", sites);
        }
    }
}
