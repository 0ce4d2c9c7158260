/*
 * Keeps the runtime record of each task pipeline, keyed by its Guid, and reaches the backing store
 * only through the five read, add, update and delete delegates given to the constructor. Every
 * public operation takes the single access lock, reads the record through readTaskPipelineData,
 * changes it and writes it back through updateTaskPipelineData, so each change is applied as one
 * step. A pipeline is created once, then collects started and finished task ids, variables,
 * messages and schedule changes, and is finally deleted. Changes to type, tasks, schedule,
 * variables or messages and deletions broadcast a notification; recording started or finished
 * tasks, status messages and result states does not. Status snapshots are computed on demand from
 * the stored record and are not stored themselves.
 */
namespace welvanix.core.framework.services.tasks.taskPipeline
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using welvanix.core.framework;
    using welvanix.core.framework.data.expressions;
    using welvanix.core.framework.data.localization;
    using welvanix.core.framework.data.tasks;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.communication;
    using welvanix.core.framework.interfaces.environment;
    using welvanix.core.framework.interfaces.expressions;
    using welvanix.core.framework.interfaces.logging;
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.interfaces.tasks;

    /// <summary>
    /// TaskPipelineStorage
    /// </summary>
    public sealed class TaskPipelineStorage : ITaskPipelineStorage, IFeature
    {
        /// <summary>
        /// Storage delegates passed in by the constructor; every read and write of a pipeline
        /// record goes through one of them while the access lock is held.
        /// </summary>
        private readonly Action<Guid, TaskPipelineData> addTaskPipelineData;
        private readonly ICurrentTime currentTime;
        private readonly Action<Guid> deleteTaskPipelineData;
        private readonly IExpressionEvaluator expressionEvaluator;
        private readonly ILogger logger;
        private readonly INotification notification;
        /// <summary>
        /// Returns every stored pipeline record; only GetTaskPipelineExecutionStatusList uses it.
        /// </summary>
        private readonly Func<TaskPipelineData[]> readAllTaskPipelineData;
        /// <summary>
        /// Returns the record for one pipeline id; the getters treat a null result as a missing
        /// pipeline.
        /// </summary>
        private readonly Func<Guid, TaskPipelineData> readTaskPipelineData;
        private readonly Action<Guid, TaskPipelineData> updateTaskPipelineData;

        /// <summary>
        /// Single lock shared by all public members, so a read-modify-write of one pipeline never
        /// overlaps another call on this instance.
        /// </summary>
        private readonly object access = new object();
        /// <summary>
        /// Time of the last throttled status broadcast per pipeline, read and written by
        /// notifyTaskPipelineStatusChanged.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> lastTaskPipelineStatusChangedTimes = new ConcurrentDictionary<Guid, DateTime>();

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskPipelineStorage"/> class.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="readAllTaskPipelineData">The read all task pipeline data.</param>
        /// <param name="readTaskPipelineData">The read task pipeline data.</param>
        /// <param name="addTaskPipelineData">The add task pipeline data.</param>
        /// <param name="updateTaskPipelineData">The update task pipeline data.</param>
        /// <param name="deleteTaskPipelineData">The delete task pipeline data.</param>
        public TaskPipelineStorage(
            ServiceManager serviceManager,
            Func<TaskPipelineData[]> readAllTaskPipelineData,
            Func<Guid, TaskPipelineData> readTaskPipelineData,
            Action<Guid, TaskPipelineData> addTaskPipelineData,
            Action<Guid, TaskPipelineData> updateTaskPipelineData,
            Action<Guid> deleteTaskPipelineData)
        {
            // The delegates are stored as given, without null checks; a null delegate fails only
            // when a member first calls it.
            this.readAllTaskPipelineData = readAllTaskPipelineData;
            this.readTaskPipelineData = readTaskPipelineData;
            this.addTaskPipelineData = addTaskPipelineData;
            this.updateTaskPipelineData = updateTaskPipelineData;
            this.deleteTaskPipelineData = deleteTaskPipelineData;

            // The four services are resolved once here and reused by every member.
            logger = serviceManager.GetFeature<ILogger>();
            currentTime = serviceManager.GetFeature<ICurrentTime>();
            notification = serviceManager.GetFeature<INotification>();
            expressionEvaluator = serviceManager.GetFeature<IExpressionEvaluator>();
        }

        #region ITaskPipelineStorage

        /// <summary>
        /// Creates the task pipeline.
        /// </summary>
        /// <param name="taskPipelineDefinition">The task pipeline definition.</param>
        /// <param name="stateNotificationMessage">The state notification message.</param>
        /// <param name="state">The state.</param>
        /// <param name="pipelineSchedule">The pipeline schedule.</param>
        public void CreateTaskPipeline(
            TaskPipelineDefinitionData taskPipelineDefinition,
            string stateNotificationMessage,
            TaskPipelineStateData state,
            TaskScheduleData pipelineSchedule)
        {
            ExpressionVariableData[] expressionVariables;
            lock (access)
            {
                // Clears the broadcast throttle for every pipeline, not only the new one, so the
                // next throttled notification for any pipeline is sent at once.
                lastTaskPipelineStatusChangedTimes.Clear();

                // Variables for the removal expressions come from the caller's state; PipelineId
                // is added only later, so an expression cannot see it unless state.Variables
                // already holds it.
                expressionVariables = (from kvp in state.Variables ?? new Dictionary<string, object>() select new ExpressionVariableData(kvp.Key, kvp.Value)).ToArray();
                // Drops each task whose RemoveFromPipelineExpression evaluates to true and keeps
                // tasks with no expression. Example: of tasks A (no expression), B (expression
                // true) and C (expression false), A and C remain. The filtered array replaces the
                // Tasks of the definition object the caller passed in.
                taskPipelineDefinition.Tasks = taskPipelineDefinition.Tasks.Where(t =>
                {
                    if (string.IsNullOrEmpty(t.RemoveFromPipelineExpression))
                    {
                        return true;
                    }

                    try
                    {
                        // The expression is evaluated as bool and inverted, because Where keeps
                        // the elements for which the predicate is true.
                        return !expressionEvaluator.Evaluate<bool>(t.RemoveFromPipelineExpression, expressionVariables);
                    }
                    catch (Exception ex)
                    {
                        // An expression that throws is logged and the predicate returns false, so
                        // that task is removed as well.
                        logger.Error("TaskPipelineStorage", "Error while evaluating task expression 'RemoveFromPipelineExpression': " + ex.Message);
                        return false;
                    }
                }).ToArray();

                // startTime is taken now; finishTime keeps its default DateTime.MinValue, which
                // the status calculations read as "not finished yet".
                TaskPipelineData taskPipeline = new TaskPipelineData
                {
                    pipelineId = state.TaskPipelineId,
                    pipelineConfiguration = state.PipelineConfiguration,
                    startTime = currentTime.GetCurrentUtcTime(),
                    taskPipelineDefinition = taskPipelineDefinition,
                    variables = state.Variables ?? new Dictionary<string, object>(),
                    schedule = pipelineSchedule,
                };
                // When state.Variables is not null, the stored dictionary is that same object, so
                // this write of PipelineId also appears in the caller's dictionary.
                taskPipeline.variables["PipelineId"] = state.TaskPipelineId;
                // The record is added only after filtering and PipelineId are set, so the store
                // receives the complete pipeline; nothing is broadcast on creation.
                addTaskPipelineData(state.TaskPipelineId, taskPipeline);

                logger.Info(GetType().Name,
                    $"TaskPipeline created: TaskPipelineId = {state.TaskPipelineId}");
            }
        }

        /// <summary>
        /// Adds the type of the task pipeline - bitwise.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="type">The addes type.</param>
        public void AddTaskPipelineType(Guid taskPipelineId, int type)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // Bitwise OR only adds flags and never clears them. Example: stored type 1, added
                // 4 gives 5; adding 4 again leaves 5.
                taskPipeline.taskPipelineDefinition.PipelineType |= type;
                updateTaskPipelineData(taskPipelineId, taskPipeline);
            }

            // Broadcast after the lock is released, so a listener that reads this storage on
            // another thread does not wait on it.
            notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineStatusChanged", taskPipelineId);
        }

        /// <summary>
        /// Adds the or update task pipeline tasks.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="tasks">The tasks.</param>
        public void AddOrUpdateTaskPipelineTasks(Guid taskPipelineId, TaskPipelineTaskItemConfigurationData[] tasks)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // Keeps each existing task whose TaskId matches none of the incoming tasks, then
                // appends the incoming ones, so an incoming task replaces an existing one with the
                // same id. Example: existing A, B, C with incoming B2 (id B) and D gives A, C, B2,
                // D. This match uses case-sensitive string Equals.
                taskPipeline.taskPipelineDefinition.Tasks = (from t1 in taskPipeline.taskPipelineDefinition.Tasks
                                                             where !tasks.Any(t2 => t1.TaskId.Equals(t2.TaskId))
                                                             select t1).Union(tasks).ToArray();
                updateTaskPipelineData(taskPipelineId, taskPipeline);
            }

            notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineStatusChanged", taskPipelineId);
        }

        /// <summary>
        /// Adds the pipeline finished task.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="finishedTaskId">The finished task identifier.</param>
        /// <param name="finishedTaskConfiguration">The finished task configuration.</param>
        public void AddFinishedTaskPipelineTask(Guid taskPipelineId, string finishedTaskId, TaskConfigurationData finishedTaskConfiguration)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);

                // finishedTaskIds.Add returns false for an id already recorded; that repeat is
                // only logged, and the record, variables and finishTime stay unchanged.
                if (!taskPipeline.finishedTaskIds.Add(finishedTaskId))
                {
                    logger.Info(GetType().Name,
                        $"TaskPipelineTaskData finished: Task-Id already present! (TaskPipelineId = {taskPipelineId}; Task-Id = {finishedTaskId})");
                    return;
                }

                // Task lookup ignores case, so "Build" and "build" refer to the same task.
                TaskPipelineTaskItemConfigurationData tpt = taskPipeline.taskPipelineDefinition.Tasks.FirstOrDefault(
                    tcc => tcc.TaskId.Equals(finishedTaskId, StringComparison.OrdinalIgnoreCase));
                if ((finishedTaskConfiguration != null) &&
                    (tpt != null))
                {
                    // Configuration and variable updates happen only when both the finished
                    // configuration and a matching task exist; the finished id above is recorded
                    // either way.
                    tpt.Configuration = finishedTaskConfiguration;
                    // Each variable calculation expression sees only one variable, "finishedTask",
                    // bound to the finished configuration, not the other pipeline variables; its
                    // result overwrites any pipeline variable of the same name.
                    if (tpt.VariableCalculationExpressions?.Count > 0)
                    {
                        var exts = new[] { new ExpressionVariableData("finishedTask", finishedTaskConfiguration), };
                        foreach (var kvp in tpt.VariableCalculationExpressions)
                        {
                            taskPipeline.variables[kvp.Key] = expressionEvaluator.Evaluate<object>(kvp.Value, exts);
                        }
                    }

                    // we have to fix the execution state:
                    int executionState = getExecutionState(finishedTaskConfiguration.PreviousResult?.TaskState ?? 5);
                    // TaskState is mapped by getExecutionState, with a missing PreviousResult
                    // counted as 5 and mapped to 3. A finished state (2) is raised to failed (3)
                    // when the previous result value is an ITaskPipelineTaskResult whose
                    // TaskResultExecutionState is 400.
                    if (executionState == 2)
                    {
                        var previousTaskResultState = finishedTaskConfiguration.PreviousResult?.Value as ITaskPipelineTaskResult;
                        if ((previousTaskResultState != null) &&
                            (previousTaskResultState.TaskResultExecutionState == 400))
                        {
                            executionState = 3;
                        }
                    }

                    if ((finishedTaskConfiguration.PreviousResult != null) &&
                        (executionState == 3))
                    {
                        finishedTaskConfiguration.PreviousResult.TaskState = 5;
                    }
                }

                // The pipeline counts as finished once the number of finished ids equals the task
                // count, or at the first failed task. Example: with 3 tasks, the third distinct
                // finish sets finishTime, and a failing first task sets it at once.
                if ((taskPipeline.finishedTaskIds.Count == taskPipeline.taskPipelineDefinition.Tasks.Length) ||
                    (finishedTaskConfiguration?.PreviousResult?.TaskState == 5))
                {
                    taskPipeline.finishTime = currentTime.GetCurrentUtcTime();
                }

                // Written back even when no matching task was found, because the new finished id
                // must still be stored.
                updateTaskPipelineData(taskPipelineId, taskPipeline);
                logger.Info(GetType().Name,
                    $"TaskPipelineTaskData finished: TaskPipelineId = {taskPipelineId}; Task-Id = {finishedTaskId}");
            }
        }

        /// <summary>
        /// Gets the type of the task pipeline - bitwise.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the pipeline type</returns>
        public int GetPipelineType(Guid taskPipelineId)
        {
            lock (access)
            {
                // A missing pipeline gives type 0 rather than an exception.
                return readTaskPipelineData(taskPipelineId)?.taskPipelineDefinition.PipelineType ?? 0;
            }
        }

        /// <summary>
        /// Gets the pipeline definition.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the task pipeline definition</returns>
        public TaskPipelineDefinitionData GetPipelineDefinition(Guid taskPipelineId)
        {
            lock (access)
            {
                // The getters below return null for a missing pipeline.
                return readTaskPipelineData(taskPipelineId)?.taskPipelineDefinition;
            }
        }

        /// <summary>
        /// Gets the pipeline configuration.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the task pipeline configuration</returns>
        public object GetPipelineConfiguration(Guid taskPipelineId)
        {
            lock (access)
            {
                return readTaskPipelineData(taskPipelineId)?.pipelineConfiguration;
            }
        }

        /// <summary>
        /// Gets the pipeline schedule.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the task pipeline schedule</returns>
        public TaskScheduleData GetPipelineSchedule(Guid taskPipelineId)
        {
            lock (access)
            {
                return readTaskPipelineData(taskPipelineId)?.schedule;
            }
        }

        /// <summary>
        /// Gets the pipelines schedule.
        /// </summary>
        /// <param name="taskPipelineIds">The task pipeline i ds.</param>
        /// <returns>Dictionary</returns>
        public Dictionary<Guid, TaskScheduleData> GetPipelinesSchedule(Guid[] taskPipelineIds)
        {
            lock (access)
            {
                // Distinct prevents a duplicate-key exception in ToDictionary when an id is
                // repeated. GetPipelineSchedule takes the same lock again, which a Monitor lock
                // allows on the thread that already holds it. Missing pipelines map to null.
                return taskPipelineIds.Distinct().Select(
                    taskPipelineId => new KeyValuePair<Guid, TaskScheduleData>(
                        taskPipelineId,
                        GetPipelineSchedule(taskPipelineId))).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            }
        }

        /// <summary>
        /// Sets the pipeline schedule.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="pipelineSchedule">The pipeline schedule.</param>
        public void SetPipelineSchedule(Guid taskPipelineId, TaskScheduleData pipelineSchedule)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // A missing pipeline is skipped silently, but the schedule-changed broadcast below
                // is still sent for its id.
                if (taskPipeline != null)
                {
                    taskPipeline.schedule = pipelineSchedule;
                    updateTaskPipelineData(taskPipelineId, taskPipeline);
                }
            }

            notification.BroadcastNotify("welvanix.taskSchedules.taskScheduleChanged", taskPipelineId);
        }

        /// <summary>
        /// Gets the variables.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>Dictionary</returns>
        public Dictionary<string, object> GetVariables(Guid taskPipelineId)
        {
            lock (access)
            {
                // Unlike the other getters, a missing pipeline here throws KeyNotFoundException
                // instead of returning null.
                return readTaskPipelineData(taskPipelineId)?.variables ?? throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Gets the task pipeline status.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the task pipeline status</returns>
        public TaskPipelineStatusData GetTaskPipelineStatus(Guid taskPipelineId)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // Builds a snapshot from the stored sets. Executing means started but not
                // finished, and waiting means defined but not started, so a finished task that was
                // never marked started is not reported as waiting. IsFailed is true when any
                // task's TaskState is 5.
                return new TaskPipelineStatusData
                {
                    StartTime = taskPipeline.startTime,
                    ExecutionSeconds = (taskPipeline.finishTime > DateTime.MinValue) ?
                        Convert.ToInt32(taskPipeline.finishTime.Subtract(taskPipeline.startTime).TotalSeconds) :
                        Convert.ToInt32(currentTime.GetCurrentUtcTime().Subtract(taskPipeline.startTime).TotalSeconds),
                    FinishedTaskIds = taskPipeline.finishedTaskIds.ToArray(),
                    ExecutingTaskIds = (from taskId in taskPipeline.startedTaskIds where !taskPipeline.finishedTaskIds.Contains(taskId) select taskId).ToArray(),
                    WaitingTaskIds = (from task in taskPipeline.taskPipelineDefinition.Tasks select task.TaskId).
                        Where(taskId => !taskPipeline.startedTaskIds.Contains(taskId)).ToArray(),
                    IsFailed = taskPipeline.taskPipelineDefinition.Tasks.Any(t => t.Configuration?.PreviousResult?.TaskState == 5),
                };
            }
        }

        /// <summary>
        /// Gets the task pipeline execution status.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <returns>the task pipeline execution status</returns>
        public TaskPipelineExecutionStatusData GetTaskPipelineExecutionStatus(Guid taskPipelineId)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // A missing pipeline gives null instead of an exception, unlike
                // GetTaskPipelineStatus.
                return taskPipeline == null
                    ? (TaskPipelineExecutionStatusData)null
                    : calculatePipelineExecutionStatus(taskPipelineId, taskPipeline);
            }
        }

        /// <summary>
        /// Calculates the pipeline variable.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="variableName">Name of the variable.</param>
        /// <param name="expression">The expression.</param>
        /// <returns>the calculated pipeline variable</returns>
        public object CalculatePipelineVariable(Guid taskPipelineId, string variableName, string expression)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // The expression can read every current pipeline variable, and its result is
                // stored under variableName, replacing any earlier value. Example: with count = 3,
                // the expression "count + 1" stores 4.
                object value = expressionEvaluator.Evaluate<object>(expression, (from kvp in taskPipeline.variables select new ExpressionVariableData(kvp.Key, kvp.Value)).ToArray());
                taskPipeline.variables[variableName] = value;

                updateTaskPipelineData(taskPipelineId, taskPipeline);

                // Throttled, so when several variables are calculated within one second, only the
                // first call broadcasts.
                notifyTaskPipelineStatusChanged(taskPipelineId);

                return value;
            }
        }

        /// <summary>
        /// Adds the executing task messages.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="warnings">The warnings.</param>
        /// <param name="errors">The errors.</param>
        public void AddExecutingTaskMessages(
            Guid taskPipelineId,
            string taskId,
            TaskPipelineTaskMessageData[] warnings,
            TaskPipelineTaskMessageData[] errors)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                if (taskPipeline == null)
                {
                    return;
                }

                // The record object is also locked for the duration of the message updates, in
                // addition to the access lock.
                lock (taskPipeline)
                {
                    // Messages for a task id that is not defined in the pipeline are dropped
                    // without notice.
                    TaskPipelineTaskItemConfigurationData task = taskPipeline.taskPipelineDefinition.Tasks.FirstOrDefault(
                        tcc => tcc.TaskId.Equals(taskId, StringComparison.OrdinalIgnoreCase));
                    if (task == null)
                    {
                        return;
                    }

                    // Creates an empty warning list under the task's own TaskId even when no
                    // warnings are passed.
                    if (!taskPipeline.taskObjectWarnings.TryGetValue(task.TaskId, out var taskPipelineTaskItems))
                    {
                        taskPipelineTaskItems = new List<TaskObjectMessagesData>();
                        taskPipeline.taskObjectWarnings[task.TaskId] = taskPipelineTaskItems;
                    }

                    foreach (TaskPipelineTaskMessageData warning in warnings)
                    {
                        if (!taskPipeline.taskObjectWarnings.TryGetValue(taskId, out var taskObjectWarningsList))
                        {
                            taskObjectWarningsList = new List<TaskObjectMessagesData>();
                            taskPipeline.taskObjectWarnings.Add(taskId, taskObjectWarningsList);
                        }

                        // Messages are grouped per related object, identified by reference, type
                        // and technology id. A match gets the new text appended, otherwise a new
                        // group starts. Example: two warnings about the same object give one group
                        // with two messages.
                        TaskObjectMessagesData taskObjectWarnings = taskObjectWarningsList.FirstOrDefault(
                            m => (m.RelatedObjectReference.Equals(warning.RelatedObjectReference)) &&
                                 (m.RelatedObjectType == warning.RelatedObjectType) &&
                                 (m.RelatedObjectTechnologyId == warning.RelatedObjectTechnologyId));
                        if (taskObjectWarnings == null)
                        {
                            taskObjectWarningsList.Add(new TaskObjectMessagesData
                            {
                                RelatedObjectReference = warning.RelatedObjectReference,
                                RelatedObjectType = warning.RelatedObjectType,
                                RelatedObjectTechnologyId = warning.RelatedObjectTechnologyId,
                                Messages = new[] { warning.Message.Message },
                            });
                        }
                        else
                        {
                            // The result of Messages.Add is assigned back to the group, which
                            // stores the extended message list.
                            taskObjectWarnings.Messages = taskObjectWarnings.Messages.Add(warning.Message.Message);
                        }
                    }

                    // Errors are grouped in taskObjectErrors by the same rules as the warnings
                    // above.
                    foreach (TaskPipelineTaskMessageData error in errors)
                    {
                        if (!taskPipeline.taskObjectErrors.TryGetValue(taskId, out var taskObjectErrorsList))
                        {
                            taskObjectErrorsList = new List<TaskObjectMessagesData>();
                            taskPipeline.taskObjectErrors.Add(taskId, taskObjectErrorsList);
                        }

                        TaskObjectMessagesData taskObjectErrors = taskObjectErrorsList.FirstOrDefault(
                            m => (m.RelatedObjectReference.Equals(error.RelatedObjectReference)) &&
                                 (m.RelatedObjectType == error.RelatedObjectType) &&
                                 (m.RelatedObjectTechnologyId == error.RelatedObjectTechnologyId));
                        if (taskObjectErrors == null)
                        {
                            taskObjectErrorsList.Add(new TaskObjectMessagesData
                            {
                                RelatedObjectReference = error.RelatedObjectReference,
                                RelatedObjectType = error.RelatedObjectType,
                                RelatedObjectTechnologyId = error.RelatedObjectTechnologyId,
                                Messages = new[] { error.Message.Message },
                            });
                        }
                        else
                        {
                            taskObjectErrors.Messages = taskObjectErrors.Messages.Add(error.Message.Message);
                        }
                    }

                    updateTaskPipelineData(taskPipelineId, taskPipeline);
                }

                // Throttled broadcast, so bursts of message updates send at most one notification
                // per pipeline per second.
                notifyTaskPipelineStatusChanged(taskPipelineId);
            }
        }

        /// <summary>
        /// Sets the executing task status message.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="statusMessage">The status message.</param>
        public void SetExecutingTaskStatusMessage(Guid taskPipelineId, string taskId, LanguageStringData statusMessage)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                if (taskPipeline == null)
                {
                    return;
                }

                // Only the latest status message per task id is kept; no notification is sent.
                taskPipeline.taskStatusMessages[taskId] = statusMessage;
                updateTaskPipelineData(taskPipelineId, taskPipeline);
            }
        }

        /// <summary>
        /// Sets the result execution state.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="resultExecutionState">The result execution state.</param>
        public void SetResultExecutionState(Guid taskPipelineId, int resultExecutionState)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                // The stored state can only rise. Example: stored 1, setting 0 keeps 1; setting 3
                // stores 3.
                taskPipeline.resultExecutionState = Math.Max(taskPipeline.resultExecutionState, resultExecutionState);
                updateTaskPipelineData(taskPipelineId, taskPipeline);
            }
        }

        /// <summary>
        /// Adds the next started task identifier.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="startedTaskId">The started task identifier.</param>
        /// <returns>true if task-id added otherwise false.></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        public bool AddStartedTaskId(Guid taskPipelineId, string startedTaskId)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                if (taskPipeline != null)
                {
                    // Logged before the add, so a repeated start is logged even though it changes
                    // nothing.
                    logger.Info(GetType().Name,
                        $"TaskPipeline next Started Task Id added: TaskPipelineId = {taskPipelineId}; Next Started Task Id = {startedTaskId}");

                    // Returns false for an id already started, and the record is written back only
                    // when the id is new; a missing pipeline throws KeyNotFoundException.
                    bool result = taskPipeline.startedTaskIds.Add(startedTaskId);
                    if (result)
                    {
                        updateTaskPipelineData(taskPipelineId, taskPipeline);
                    }

                    return result;
                }

                throw new KeyNotFoundException();
            }
        }

        /// <summary>
        /// Deletes the task pipeline.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        public void DeleteTaskPipeline(Guid taskPipelineId)
        {
            lock (access)
            {
                logger.Info(GetType().Name,
                    $"TaskPipeline deleted: TaskPipelineId = {taskPipelineId}");

                // Deletion goes straight to the store; the deleted broadcast follows after the
                // lock is released.
                deleteTaskPipelineData(taskPipelineId);
            }

            notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineDeleted", taskPipelineId);
        }

        /// <summary>
        /// Gets the task pipeline execution status list.
        /// </summary>
        /// <returns>the tasks pipeline execution status</returns>
        public TaskPipelineExecutionStatusData[] GetTaskPipelineExecutionStatusList()
        {
            lock (access)
            {
                // Builds one execution status per stored pipeline, using the id held in each
                // record.
                return (from tp in readAllTaskPipelineData() select calculatePipelineExecutionStatus(tp.pipelineId, tp)).ToArray();
            }
        }

        /// <summary>
        /// Gets the task warning messages.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="technologyId">The technology identifier.</param>
        /// <param name="nativeCode">The native code.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="count">The count.</param>
        /// <returns>TaskObjectMessagesData[]</returns>
        public TaskObjectMessagesData[] GetTaskWarningMessages(
            Guid taskPipelineId,
            string taskId,
            int technologyId = 0,
            int nativeCode = 0,
            int startIndex = 0,
            int count = int.MaxValue)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                if (taskPipeline != null)
                {
                    if (taskPipeline.taskObjectWarnings.TryGetValue(taskId, out var warningMessages))
                    {
                        // A technologyId below 1 disables the technology filter. startIndex and
                        // count page over message groups, not over single messages. Example:
                        // startIndex 10 and count 5 return groups 11 to 15. A task without
                        // messages gives an empty array.
                        return (from m in warningMessages.Where(m => (technologyId < 1) || (m.RelatedObjectTechnologyId == technologyId))
                                    .Skip(startIndex).Take(count) select m).ToArray();
                    }

                    return Array.Empty<TaskObjectMessagesData>();
                }
            }

            // Reached only when the pipeline does not exist, which also gives an empty array
            // rather than an error.
            return Array.Empty<TaskObjectMessagesData>();
        }

        /// <summary>
        /// Gets the task error messages.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="technologyId">The technology identifier.</param>
        /// <param name="nativeCode">The native code.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="count">The count.</param>
        /// <returns>TaskObjectMessagesData[]</returns>
        public TaskObjectMessagesData[] GetTaskErrorMessages(
            Guid taskPipelineId,
            string taskId,
            int technologyId = 0,
            int nativeCode = 0,
            int startIndex = 0,
            int count = int.MaxValue)
        {
            lock (access)
            {
                TaskPipelineData taskPipeline = readTaskPipelineData(taskPipelineId);
                if (taskPipeline != null)
                {
                    if (taskPipeline.taskObjectErrors.TryGetValue(taskId, out var errorMessages))
                    {
                        // Same filter and paging as GetTaskWarningMessages, applied to the error
                        // groups.
                        return (from m in errorMessages.Where(m => (technologyId < 1) || (m.RelatedObjectTechnologyId == technologyId))
                                    .Skip(startIndex).Take(count) select m).ToArray();
                    }

                    return Array.Empty<TaskObjectMessagesData>();
                }
            }

            return Array.Empty<TaskObjectMessagesData>();
        }

        #endregion ITaskPipelineStorage

        /// <summary>
        /// Notifies the task pipeline status changed.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        private void notifyTaskPipelineStatusChanged(Guid taskPipelineId)
        {
            // Broadcasts only when this pipeline has no recorded broadcast or the last one is at
            // least one second old; calls inside that second are dropped, not delayed. Example:
            // last sent at 12:00:00.4, a call at 12:00:01.2 is dropped and one at 12:00:01.5 is
            // sent.
            if (!lastTaskPipelineStatusChangedTimes.TryGetValue(taskPipelineId, out DateTime lastCall) ||
                (currentTime.GetCurrentUtcTime().Subtract(lastCall).TotalSeconds >= 1))
            {
                notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineStatusChanged", taskPipelineId);
                // The time is recorded only when a broadcast was actually sent, so dropped calls
                // do not extend the one-second window.
                lastTaskPipelineStatusChangedTimes[taskPipelineId] = currentTime.GetCurrentUtcTime();
            }
        }

        /// <summary>
        /// Calculates the pipeline execution status.
        /// </summary>
        /// <param name="taskPipelineId">The task pipeline identifier.</param>
        /// <param name="taskPipeline">The task pipeline.</param>
        /// <returns>TaskPipelineExecutionStatusData</returns>
        private TaskPipelineExecutionStatusData calculatePipelineExecutionStatus(Guid taskPipelineId, TaskPipelineData taskPipeline)
        {
            // Tasks whose id starts with "." or that are hidden are left out of the progress list
            // and therefore out of the ratios and the overall state.
            TaskPipelineTaskExecutionStatusData[] taskPipelineTaskExecutionStatusDataList = (
                from t in taskPipeline.taskPipelineDefinition.Tasks
                where !t.TaskId.StartsWith(".", StringComparison.OrdinalIgnoreCase) && !t.IsHidden
                select new TaskPipelineTaskExecutionStatusData
                {
                    // Per-task state, in order of precedence: 3 when TaskState is 5, else 2 when
                    // finished, 1 when started, otherwise 0. Tasks without a status message get an
                    // empty language string.
                    Id = t.TaskId,
                    Name = t.Name,
                    Description = t.Description,
                    Ratio = t.Ratio,
                    ExecutionState =
                                    t.Configuration?.PreviousResult?.TaskState == 5
                                        ? 3
                                        : (taskPipeline.finishedTaskIds.Contains(t.TaskId)
                                            ? 2
                                            : (taskPipeline.startedTaskIds.Contains(t.TaskId)
                                                ? 1
                                                : 0)),
                    LastStatusMessage = taskPipeline.taskStatusMessages.TryGetValue(t.TaskId, out var msg)
                        ? msg
                        : string.Empty.ToLanguageString(),
                }).ToArray();
            // Ratios are summed per state, so a failed task's ratio is counted in none of them.
            // Elapsed time is 0 when no finishTime is set but every visible task has state 2.
            // Overall state: no visible tasks gives 2, any failed gives 3, all waiting gives 0,
            // all finished gives 2, otherwise 1. Example: task states 2, 0, 1 give 1; 0, 3 give 3.
            // Warning and error totals count messages of all tasks, hidden ones included.
            return new TaskPipelineExecutionStatusData
            {
                TaskPipelineId = taskPipelineId,
                PipelineType = taskPipeline.taskPipelineDefinition.PipelineType,
                Configuration = taskPipeline.pipelineConfiguration,
                Name = taskPipeline.taskPipelineDefinition.Name,
                Description = taskPipeline.taskPipelineDefinition.Description,
                StartTime = taskPipeline.startTime,
                ExecutionSeconds = (taskPipeline.finishTime > DateTime.MinValue) ?
                    Convert.ToInt32(taskPipeline.finishTime.Subtract(taskPipeline.startTime).TotalSeconds) :
                    ((from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState != 2 select tes).Any() ?
                        Convert.ToInt32(currentTime.GetCurrentUtcTime().Subtract(taskPipeline.startTime).TotalSeconds) : 0),
                WaitingRatio = (from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 0 select tes.Ratio).Sum(),
                ExecutingRatio = (from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 1 select tes.Ratio).Sum(),
                FinishedRatio = (from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 2 select tes.Ratio).Sum(),
                ExecutionState =
                     (taskPipelineTaskExecutionStatusDataList.Length == 0)
                         ? 2
                         : ((from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 3 select tes).Any()
                         ? 3
                         : ((from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 0 select tes).Count() ==
                             taskPipelineTaskExecutionStatusDataList.Length
                             ? 0
                             : ((from tes in taskPipelineTaskExecutionStatusDataList where tes.ExecutionState == 2 select tes).Count() ==
                                 taskPipelineTaskExecutionStatusDataList.Length
                                 ? 2
                                 : 1
                             )
                         )
                      ),
                ResultExecutionState = taskPipeline.resultExecutionState,
                TotalWarningCount = taskPipeline.taskObjectWarnings.Values.Sum(list => list.Sum(m => m.Messages.Length)),
                TotalErrorCount = taskPipeline.taskObjectErrors.Values.Sum(list => list.Sum(m => m.Messages.Length)),
                TaskExecutionProgress = taskPipelineTaskExecutionStatusDataList,
            };
        }

        /// <summary>
        /// Gets the state of the execution.
        /// </summary>
        /// <param name="taskState">State of the task.</param>
        /// <returns>
        /// execution state value
        /// </returns>
        private int getExecutionState(int taskState)
        {
            // Maps a task's TaskState to an execution state in the same 0 to 3 scale as
            // calculatePipelineExecutionStatus: 1 gives 0 (waiting), 2 and 3 give 1 (executing), 4
            // gives 2 (finished), and every other value, including 5, gives 3 (failed). Example: 4
            // gives 2, 0 gives 3.
            switch (taskState)
            {
                case 1:
                    return 0;

                case 2:
                case 3:
                    return 1;

                case 4:
                    return 2;

                default:
                    return 3;
            }
        }
    }
}
