/*
 * Stores task pipelines, their tasks, variables, schedules and task messages in an MSSQL database
 * through named database commands, and rebuilds status views from the tables those commands
 * return. Writes convert task configuration objects to serialized row inputs, and reads
 * deserialize rows back into configuration or status objects. Status for list and single queries
 * comes from one shared calculation over a pipelines table and a tasks table. Most writes then
 * broadcast a per-pipeline status-changed notification, limited to one per second per pipeline by
 * a shared dictionary of last send times. Finishing a task can also evaluate expressions that
 * update pipeline variables before the finished state is recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.storages.mssql.constants;
using welvanix.core.framework.data;
using welvanix.core.framework.data.tasks;
using welvanix.core.storages.mssql.data;
using welvanix.core.storages.mssql.extensions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.expressions;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.expressions;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.storages.mssql.services
{
    public sealed class MsSqlTaskPipelineStorageService : MsSqlCoreBaseStorageService,
        ITaskPipelineStorage, IFeature
    {
        /// <summary>
        /// Used when tasks are filtered at creation, when variables are recalculated for a finished
        /// task, and in CalculatePipelineVariable.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IExpressionEvaluator expressionEvaluator;

        /// <summary>
        /// Last UTC broadcast time per pipeline id, used by notifyTaskPipelineStatusChanged to hold
        /// back repeat notifications. It is concurrent because several pipelines and tasks can
        /// report through the same instance, and CreateTaskPipeline clears every entry.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, DateTime> lastTaskPipelineStatusChangedTimes = new ConcurrentDictionary<Guid, DateTime>();
        /// <summary>
        /// Regex and replacement pairs that GetPipelineConfiguration applies, in order, to the
        /// stored text before deserializing. The single pair rewrites a leading $type entry that
        /// names one generic anonymous type into one naming another anonymous type with the same
        /// generic arguments. The caret anchor means only a match at the very start of the text is
        /// replaced.
        /// </summary>
        private readonly Tuple<Regex, string>[] taskPipelineConfigurationReplacements =
        {
            new Tuple<Regex, string>(
                new Regex(@"^{""\$type"":""<>f__AnonymousType1`2\[\[System.Object, mscorlib\],\[System.String\[\], mscorlib\]\], welvanix.suite.core"","),
                @"{""$type"":""<>f__AnonymousType2`2[[System.Object, mscorlib],[System.String[], mscorlib]], welvanix.suite.core"","
            )
        };
        protected override string[] ServiceNames { get; } = { "welvanix.services.tasks.storage.taskPipeline" };

        [InjectedService(RunLevel.Load)]
        private INotification notification;

    /// <summary>
    /// Builds the row inputs for the create and add-tasks commands, one per task and in the same
    /// order. Every task is sent with State set to Waiting, so adding or updating tasks through
    /// this path always hands Waiting to the database command.
    /// </summary>
    private InputTaskPipelineTaskData[] convertPipelineTasksToSqlParameter(TaskPipelineTaskItemConfigurationData[] tasks)
        {
            return tasks.Select(task => new InputTaskPipelineTaskData()
            {
                ParentTaskId = task.ParentTaskId,
                TaskId = task.TaskId,
                Name = objectSerializer.Serialize(task.Name, true),
                Description = objectSerializer.Serialize(task.Description, true),
                IsHidden = task.IsHidden,
                Ratio = task.Ratio,
                State = ExecutionStates.Waiting,
                Configuration = objectSerializer.Serialize(task.Configuration, true),
                FinishedTaskIds = objectSerializer.Serialize(task.FinishedTaskIds, false),
                VariableCalculationExpressions = objectSerializer.Serialize(task.VariableCalculationExpressions, false),
                StartLogMessage = objectSerializer.Serialize(task.StartLogMessage, false),
                FinishLogMessage = objectSerializer.Serialize(task.FinishLogMessage, false)
            }).ToArray();
        }

        /// <summary>
        /// Inverse of convertPipelineTasksToSqlParameter for rows of a tasks table. Only
        /// _parent_task_id and _configuration are read through CastValue; the other columns use
        /// direct casts, so a DBNull in any of them throws InvalidCastException. A missing
        /// configuration is passed to the serializer as the text null.
        /// </summary>
        private TaskPipelineTaskItemConfigurationData[] convertSqlTableToPipelineTasks(DataTable dataTable)
        {
            return dataTable.Rows.Cast<DataRow>().Select(dr => new TaskPipelineTaskItemConfigurationData()
            {
                ParentTaskId = this.CastValue<string>(dr["_parent_task_id"]),
                TaskId = (string) dr["_task_id"],
                Name = objectSerializer.Deserialize<LanguageStringData>((string) dr["_name"], false),
                Description = objectSerializer.Deserialize<LanguageStringData>((string) dr["_description"], false),
                IsHidden = (bool)dr["_is_hidden"],
                Ratio = (int) dr["_ratio"],
                Configuration = objectSerializer.Deserialize<TaskConfigurationData>(this.CastValue<string>(dr["_configuration"]) ?? "null", true),
                FinishedTaskIds = objectSerializer.Deserialize<string[]>((string) dr["_finished_task_ids"], false),
                VariableCalculationExpressions = objectSerializer.Deserialize<Dictionary<string, string>>((string) dr["_variable_calculation_expressions"], false),
                StartLogMessage = objectSerializer.Deserialize<string>((string) dr["_start_log_message"], false),
                FinishLogMessage = objectSerializer.Deserialize<string>((string) dr["_finish_log_message"], false)
            }).ToArray();
        }

        /// <summary>
        /// Throttles status broadcasts per pipeline to one per second. Example: a broadcast at
        /// 10:00:00.2 stores that time; a call at 10:00:00.9 is 0.7 s later and sends nothing; a
        /// call at 10:00:01.3 is 1.1 s later and broadcasts again. A suppressed call is not queued,
        /// so its change is only reported by a later call.
        /// </summary>
        private void notifyTaskPipelineStatusChanged(Guid taskPipelineId)
        {
            DateTime lastSent;
            if (!this.lastTaskPipelineStatusChangedTimes.TryGetValue(taskPipelineId, out lastSent) ||
                this.currentTime.GetCurrentUtcTime().Subtract(lastSent).TotalSeconds >= 1)
            {
                notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineStatusChanged", taskPipelineId);
                // The stored time is read from the clock again after the broadcast, not reused
                // from the comparison above.
                this.lastTaskPipelineStatusChangedTimes[taskPipelineId] = this.currentTime.GetCurrentUtcTime();
            }
        }

        private void prepareTaskMessages(TaskPipelineTaskMessageData[] objectMessages, int severity, Dictionary<string, InputTaskPipelineTaskMessageData> taskMessages, Dictionary<string, InputMessageData> messages)
        {
            foreach (var objectMessage in objectMessages)
            {
                // Identity of one task message is the severity plus the full serialized message
                // object, so an identical message sent twice with the same severity is kept once,
                // while the same message as warning and as error gives two entries.
                var taskMessageIdentity = $"{severity}:{this.objectSerializer.Serialize(objectMessage, false)}";
                if (!taskMessages.ContainsKey(taskMessageIdentity))
                {
                    // The message text is stored once per hash of its serialized Message, keyed by
                    // the hex form of that hash, so many task messages with the same text share a
                    // single message entry.
                    var messageHash = this.hashing.GenerateHash(this.objectSerializer.Serialize(objectMessage.Message, true));
                    var machineMessageHashAsString = messageHash.ToHexString();
                    if (!messages.ContainsKey(machineMessageHashAsString))
                    {
                        messages[machineMessageHashAsString] = new InputMessageData()
                        {
                            Hash = messageHash,
                            Message = this.objectSerializer.Serialize(objectMessage.Message.Message, true),
                            TechnologyId = objectMessage.RelatedObjectTechnologyId,
                            NativeCode = objectMessage.Message.NativeCode,
                            NativeMessage = objectMessage.Message.NativeMessage
                        };
                    }
                    var serializedRelatedObjectReference = this.objectSerializer.Serialize(objectMessage.RelatedObjectReference, true);
                    taskMessages[taskMessageIdentity] = new InputTaskPipelineTaskMessageData
                    {
                        MappingHash = hashing.GenerateHash($"{severity}:{objectMessage.RelatedObjectTechnologyId}:{objectMessage.RelatedObjectType}:{serializedRelatedObjectReference}"),
                        MessageHash = messageHash,
                        Severity = severity,
                        RelatedObjectReference = objectMessage.RelatedObjectReference,
                        RelatedObjectType = objectMessage.RelatedObjectType,
                        RelatedObjectTechnologyId = objectMessage.RelatedObjectTechnologyId
                    };
                }
            }
        }

        /// <summary>
        /// Maps a task state to a pipeline execution state. Paused counts as Executing, and any
        /// state not listed, including unknown values, becomes Failed.
        /// </summary>
        private int getExecutionState(int taskState)
        {
            switch (taskState)
            {
                case TaskStates.Waiting: return ExecutionStates.Waiting;
                case TaskStates.Executing:
                case TaskStates.Paused: return ExecutionStates.Executing;
                case TaskStates.Succeeded: return ExecutionStates.Succeeded;
                default: return ExecutionStates.Failed;
            }
        }

        /// <summary>
        /// Sends the whole variable dictionary, serialized, in one command; callers pass the
        /// complete merged set rather than only changed entries.
        /// </summary>
        private void setPipelineVariables(Guid taskPipelineId, Dictionary<string, object> variables)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.setPipelineVariables", new Dictionary<string, object>
            {
                {
                    "@PipelineId", taskPipelineId
                },
                {
                    "@Variables", objectSerializer.Serialize(variables, true)
                }
            });
        }

        /// <summary>
        /// Builds one status object per row of table 0 (pipelines), joining task rows from table 1
        /// by pipeline id. Task order follows the order in which visible task rows appear in table
        /// 1.
        /// </summary>
        private TaskPipelineExecutionStatusData[] calculatePipelineExecutionStatus(DataSet dataSet)
        {
            this.getTaskExecutionStatus(dataSet.Tables[1], out var tasks, out var sortedTaskIds);
            var pipelineStatusList = new List<TaskPipelineExecutionStatusData>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                var id = (Guid)row["_id"];
                var type = (int)row["_type"];
                var resultExecutionState = (int)row["_result_execution_state"];
                var startTime = this.GetUtcTime((DateTime) row["_start_time"]);
                var finishedTime = this.GetUtcTime((DateTime)row["_finish_time"]);
                var taskStatus = Array.Empty<TaskPipelineTaskExecutionStatusData>();
                // A pipeline with no task rows keeps the empty task status array. When every task
                // of a pipeline is hidden, getTaskExecutionStatus creates an empty inner
                // dictionary but no sorted list, so the fallback branch yields an empty array too.
                if (tasks.TryGetValue(id, out var pipelineTasks))
                {
                    if (!sortedTaskIds.TryGetValue(id, out var pipelineSortedTaskIds))
                        taskStatus = pipelineTasks.Values.ToArray();
                    else
                        taskStatus = pipelineSortedTaskIds.Select(taskId => pipelineTasks.Values.FirstOrDefault(t => t.Id == taskId)).Where(ts => ts != null).ToArray();
                }

                pipelineStatusList.Add(new TaskPipelineExecutionStatusData
                {
                    TaskPipelineId = id,
                    PipelineType = type,
                    Configuration = this.objectSerializer.Deserialize<object>(this.CastValue<string>(row["_configuration"]), true),
                    Name = this.objectSerializer.Deserialize<LanguageStringData>((string)row["_name"], false),
                    Description = this.objectSerializer.Deserialize<LanguageStringData>((string)row["_description"], false),
                    StartTime = startTime,
                    ExecutionSeconds = finishedTime > startTime
                        ? Convert.ToInt32(finishedTime.Subtract(startTime).TotalSeconds)
                        :
                        taskStatus.Any(tes => tes.ExecutionState != ExecutionStates.Succeeded) && resultExecutionState == 0
                            ? Convert.ToInt32(this.currentTime.GetCurrentUtcTime().Subtract(startTime).TotalSeconds)
                            :
                            1,
                    WaitingRatio = taskStatus.Sum(tes => tes.ExecutionState == ExecutionStates.Waiting ? tes.Ratio : 0),
                    ExecutingRatio = taskStatus.Sum(tes => tes.ExecutionState == ExecutionStates.Executing ? tes.Ratio : 0),
                    FinishedRatio = taskStatus.Sum(tes => tes.ExecutionState == ExecutionStates.Succeeded ? tes.Ratio : 0),
                    ExecutionState = taskStatus.Length == 0
                        ? ExecutionStates.Succeeded
                        : taskStatus.Any(tes => tes.ExecutionState == ExecutionStates.Failed)
                            ? ExecutionStates.Failed
                            : taskStatus.All(tes => tes.ExecutionState == ExecutionStates.Waiting)
                                ? ExecutionStates.Waiting
                                : taskStatus.All(tes => tes.ExecutionState == ExecutionStates.Succeeded)
                                    ? ExecutionStates.Succeeded
                                    : ExecutionStates.Executing,
                    ResultExecutionState = resultExecutionState,
                    TotalWarningCount = taskStatus.Sum(t => t.ObjectWarningCount),
                    TotalErrorCount = taskStatus.Sum(t => t.ObjectErrorCount),
                    TaskExecutionProgress = taskStatus
                });
            }

            return pipelineStatusList.ToArray();
        }

        /// <summary>
        /// Reads the tasks table into two per-pipeline maps: status objects keyed by the numeric
        /// row id, and task ids in row order. Every pipeline seen gets an entry in the first map,
        /// even if all its tasks are skipped.
        /// </summary>
        private void getTaskExecutionStatus(DataTable taskTable, out Dictionary<Guid, Dictionary<int, TaskPipelineTaskExecutionStatusData>> tasks,
            out Dictionary<Guid, string[]> sortedTaskIds)
        {
            tasks = new Dictionary<Guid, Dictionary<int, TaskPipelineTaskExecutionStatusData>>();
            var sortedTaskLists = new Dictionary<Guid, List<TaskPipelineTaskItemConfigurationData>>();
            foreach (DataRow row in taskTable.Rows)
            {
                var pipelineId = (Guid) row["_pipeline_id"];
                var taskTableId = (int) row["_id"];
                if (!tasks.TryGetValue(pipelineId, out var pipelineTasks))
                {
                    pipelineTasks = new Dictionary<int, TaskPipelineTaskExecutionStatusData>();
                    tasks.Add(pipelineId, pipelineTasks);
                }

                var currentTaskItemId = (string)row["_task_id"];
                // Tasks whose id starts with a dot or that are flagged hidden are left out of both
                // the status and the ordering, so they add to no ratio, count or state.
                if (currentTaskItemId.StartsWith(".", StringComparison.Ordinal) || (bool)row["_is_hidden"])
                {
                    continue;
                }

                if (!sortedTaskLists.TryGetValue(pipelineId, out var pipelineSortedTaskIds))
                {
                    pipelineSortedTaskIds = new List<TaskPipelineTaskItemConfigurationData>();
                    sortedTaskLists.Add(pipelineId, pipelineSortedTaskIds);
                }

                pipelineSortedTaskIds.Add(new TaskPipelineTaskItemConfigurationData()
                {
                    TaskId = currentTaskItemId,
                    FinishedTaskIds = this.objectSerializer.Deserialize<string[]>((string)row["_finished_task_ids"], false)
                });

                // Keyed by the numeric row id, so a repeated row id overwrites the earlier status
                // object for that pipeline.
                pipelineTasks[taskTableId] = new TaskPipelineTaskExecutionStatusData
                {
                    Id = currentTaskItemId,
                    Name = this.objectSerializer.Deserialize<LanguageStringData>(this.CastValue<string>(row["_name"]), true),
                    Description = this.objectSerializer.Deserialize<LanguageStringData>(this.CastValue<string>(row["_description"]), true),
                    Ratio = (int)row["_ratio"],
                    ExecutionState = (int)row["_state"],
                    LastStatusMessage =
                        this.objectSerializer.Deserialize<LanguageStringData>(
                            this.CastValue<string>(row["_status_message"]) ?? "null", true),
                    ObjectWarningCount = (int)row["_task_warning_count"],
                    ObjectErrorCount = (int)row["_task_error_count"]
                };
            }

            // Keeps only the task ids from the collected items, in the order rows were read.
            sortedTaskIds = sortedTaskLists.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray().Select(t => t.TaskId).ToArray());
        }

        /// <summary>
        /// Shared by the warning and error queries, which differ only in severity. Paging inputs
        /// are clamped: a start index of -5 is sent as 0, and a count of 0 is sent as 1.
        /// </summary>
        private TaskObjectMessagesData[] getFilteredTaskMessages(Guid taskPipelineId, string taskId, int severity, int technologyId, int nativeCode, int startIndex, int count)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getTaskPipelineTaskMessages",
                new Dictionary<string, object>
                {
                    {"@PipelineId", taskPipelineId},
                    {"@TaskId", taskId},
                    {"@Severity", severity},
                    {"@TechnologyId", technologyId},
                    {"@NativeCode", nativeCode},
                    {"@FirstIndex", Math.Max(0, startIndex)},
                    {"@Count", Math.Max(1, count)}
                }))
            {
                // Table 1 is read first because rows of table 0 refer to its messages by
                // _message_id.
                this.getMessages(dataSet.Tables[1], out var messages);
                this.getTaskMessages(dataSet.Tables[0], messages, out var taskObjectMessages);
                return taskObjectMessages.ToArray();
            }
        }

        /// <summary>
        /// Groups task message rows by related object reference, type and technology id, appending
        /// each row's message to the group in row order. A _message_id absent from the messages
        /// lookup makes the dictionary indexer throw KeyNotFoundException.
        /// </summary>
        private void getTaskMessages(DataTable taskMessageTable, Dictionary<int, MessageData> messages, out List<TaskObjectMessagesData> taskObjectMessages)
        {
            taskObjectMessages = new List<TaskObjectMessagesData>();
            foreach (DataRow dataRow in taskMessageTable.Rows)
            {
                var taskMessage = messages[(int)dataRow["_message_id"]].Message;
                // Surrounding double quotes are trimmed from the stored reference, so a stored
                // value of "obj-1" in quotes groups with the unquoted obj-1. A DBNull reference
                // would give null from CastValue and fail on Trim.
                var relatedObjectReference = this.CastValue<string>(dataRow["_related_object_reference"]).Trim('"');
                var relatedObjectType = this.CastValue<int>(dataRow["_related_object_type"]);
                var relatedObjectTechnologyId = this.CastValue<int>(dataRow["_related_object_technology_id"]);
                // Groups are found by a linear scan over those built so far.
                var taskObjectMessage = taskObjectMessages.FirstOrDefault(m => m.RelatedObjectReference.Equals(relatedObjectReference) && m.RelatedObjectType == relatedObjectType && m.RelatedObjectTechnologyId == relatedObjectTechnologyId);
                if (taskObjectMessage != null)
                {
                    // The result of Add is assigned back to Messages, so the group keeps whatever
                    // that call returns.
                    taskObjectMessage.Messages = taskObjectMessage.Messages.Add(taskMessage);
                }
                else
                {
                    taskObjectMessages.Add(new TaskObjectMessagesData()
                    {
                        RelatedObjectReference = relatedObjectReference,
                        RelatedObjectType = relatedObjectType,
                        RelatedObjectTechnologyId = relatedObjectTechnologyId,
                        Messages = new[] { taskMessage }
                    });
                }
            }
        }

        /// <summary>
        /// Builds a lookup from message row id to message data; a repeated id keeps the last row
        /// read.
        /// </summary>
        private void getMessages(DataTable messageTable, out Dictionary<int, MessageData> messages)
        {
            messages = new Dictionary<int, MessageData>();
            foreach (DataRow dataRow in messageTable.Rows)
            {
                messages[(int)dataRow["_id"]] = new MessageData()
                {
                    Message = this.objectSerializer.Deserialize<LanguageStringData>(this.CastValue<string>(dataRow["_message"]), true),
                    TechnologyId = this.CastValue<int>(dataRow["_technology_id"]),
                    NativeCode = this.CastValue<int>(dataRow["_native_code"]),
                    NativeMessage = this.CastValue<string>(dataRow["_native_message"])
                };
            }
        }

        #region ITaskPipelineStorage implementation

        /// <summary>
        /// Filters the tasks, then creates the pipeline and its tasks in one command. It also
        /// clears the whole status-notification throttle, so the next status change of any pipeline
        /// broadcasts at once.
        /// </summary>
        public void CreateTaskPipeline(TaskPipelineDefinitionData taskPipelineDefinition,
            string stateNotificationMessage, TaskPipelineStateData state, TaskScheduleData pipelineSchedule)
        {
            var pipelineVariables = new Dictionary<string, object>(state.Variables);
            lastTaskPipelineStatusChangedTimes.Clear();
            // The removal expressions see only the caller's variables. PipelineId is added to the
            // stored variables after filtering, so it is not in scope for them.
            var expressionVariables = state.Variables?.Select(kvp => new ExpressionVariableData(kvp.Key, kvp.Value)).ToArray() ?? Array.Empty<ExpressionVariableData>();
            // Tasks whose RemoveFromPipelineExpression evaluates to true are dropped before
            // storage. An empty expression keeps the task. An evaluation error also keeps it, after
            // logging.
            taskPipelineDefinition.Tasks = taskPipelineDefinition.Tasks
                .Where(t =>
                {
                    // Tasks with no removal expression are always kept.
                    if (string.IsNullOrEmpty(t.RemoveFromPipelineExpression))
                        return true;

                    try
                    {
                        // The expression result is negated because the filter keeps tasks, while a
                        // true result means the task is removed.
                        return !expressionEvaluator.Evaluate<bool>(t.RemoveFromPipelineExpression, expressionVariables);
                    }
                    catch (Exception e)
                    {
                        LogError($"Error while evaluating task expression 'RemoveFromPipelineExpression': {e.Message}");
                        return true;
                    }
                })
                .ToArray();
            // Overwrites any caller variable named PipelineId with the actual pipeline id in the
            // stored set.
            pipelineVariables["PipelineId"] = state.TaskPipelineId;
            this.dataBaseCommandExecution.ExecuteCommand("core.createTaskPipeline", new Dictionary<string, object>
            {
                {
                    "@PipelineId", state.TaskPipelineId
                },
                {
                    "@Type", taskPipelineDefinition.PipelineType
                },
                {
                   "@Name", objectSerializer.Serialize(taskPipelineDefinition.Name, true)
                },
                {
                   "@Description", objectSerializer.Serialize(taskPipelineDefinition.Description, true)
                },
                {
                    "@Configuration", objectSerializer.Serialize(state.PipelineConfiguration, true)
                },
                {
                    "@Schedule", objectSerializer.Serialize(pipelineSchedule, true)
                },
                {
                    "@StartTime", this.currentTime.GetCurrentUtcTime()
                },
                {
                    "@FinishTime", DateTime.MinValue.ToSqlDateTime()
                },
                {
                    "@Variables", objectSerializer.Serialize(pipelineVariables, true)
                },
                {
                    "@Tasks", this.convertPipelineTasksToSqlParameter(taskPipelineDefinition.Tasks)
                }
            });
        }

        /// <summary>
        /// Sends no status notification, unlike the task-level writes.
        /// </summary>
        public void AddTaskPipelineType(Guid taskPipelineId, int type)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.addTaskPipelineType", new Dictionary<string, object>
            {
                {
                    "@PipelineId", taskPipelineId
                },
                {
                    "@Type", type
                }
            });
        }

        /// <summary>
        /// Tasks go out through convertPipelineTasksToSqlParameter, so each one is sent with the
        /// Waiting state.
        /// </summary>
        public void AddOrUpdateTaskPipelineTasks(Guid taskPipelineId, TaskPipelineTaskItemConfigurationData[] tasks)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.addTaskPipelineTasks", new Dictionary<string, object>
            {
                {"@PipelineId", taskPipelineId},
                {"@Tasks", this.convertPipelineTasksToSqlParameter(tasks)}
            });
            this.notifyTaskPipelineStatusChanged(taskPipelineId);
        }

        /// <summary>
        /// Works out the finished task's state, optionally updating pipeline variables first, then
        /// records it and notifies. The state starts as Succeeded and stays so when the
        /// configuration is null, when the lookup does not return exactly two tables with one
        /// pipeline row, or when no task id matches.
        /// </summary>
        public void AddFinishedTaskPipelineTask(Guid taskPipelineId, string finishedTaskId, TaskConfigurationData finishedTaskConfiguration)
        {
            var finishedTaskState = ExecutionStates.Succeeded;
            try
            {
                if (finishedTaskConfiguration != null)
                {
                    using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineTasksAndVariables", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
                    {
                        // Table 0 must hold exactly one pipeline row with its variables, and table
                        // 1 the pipeline's task rows.
                        if (dataSet.Tables.Count == 2 && dataSet.Tables[0].Rows.Count == 1)
                        {
                            var taskConfigurationList = this.convertSqlTableToPipelineTasks(dataSet.Tables[1]);
                            // The task is matched by id ignoring case, so task Copy matches a
                            // finished id of copy.
                            var taskConfiguration = taskConfigurationList.FirstOrDefault(tcc => tcc.TaskId.Equals(finishedTaskId, StringComparison.OrdinalIgnoreCase));
                            if (taskConfiguration != null)
                            {
                                var pipelineVariables = this.objectSerializer.Deserialize<Dictionary<string, object>>(this.CastValue<string>(dataSet.Tables[0].Rows[0]["_variables"]) ?? "null", true) ?? new Dictionary<string, object>();
                                if ((taskConfiguration?.VariableCalculationExpressions?.Count ?? 0) > 0)
                                {
                                    // Variable expressions see only the finished task's
                                    // configuration under the name finishedTask; the existing
                                    // pipeline variables are not passed in.
                                    var expressionVariables = new[]
                                    {
                                        new ExpressionVariableData("finishedTask", finishedTaskConfiguration)
                                    };

                                    foreach (var vce in taskConfiguration.VariableCalculationExpressions)
                                    {
                                        // Each result overwrites the variable of that name, in
                                        // dictionary order, and the merged set is saved once after
                                        // the loop.
                                        pipelineVariables[vce.Key] = this.expressionEvaluator.Evaluate<object>(vce.Value, expressionVariables);
                                    }

                                    this.setPipelineVariables(taskPipelineId, pipelineVariables);
                                }

                                // A finished task with no previous result is treated as Failed.
                                finishedTaskState = getExecutionState(finishedTaskConfiguration.PreviousResult?.TaskState ?? TaskStates.Failed);
                                if (finishedTaskState == ExecutionStates.Succeeded)
                                {
                                    // A succeeded task whose result reports
                                    // SucceededWithFatalErrors is recorded as Failed.
                                    if (finishedTaskConfiguration.PreviousResult?.Value is ITaskPipelineTaskResult taskPipelineTaskResult
                                        && taskPipelineTaskResult.TaskResultExecutionState == ResultExecutionStates.SucceededWithFatalErrors)
                                    {
                                        finishedTaskState = ExecutionStates.Failed;
                                    }
                                }

                                if (finishedTaskState == ExecutionStates.Failed)
                                {
                                    this.LogInfo($"#{taskPipelineId}# Task {finishedTaskId} of type {finishedTaskConfiguration.TaskTypeId} (Id = {finishedTaskConfiguration.Id}, OrganizationId = {finishedTaskConfiguration.OrganizationId}, SiteId = {finishedTaskConfiguration.SiteId}) failed!");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception above, including a failed expression evaluation, is logged and the
                // state is reset to Succeeded. Variables saved before the exception stay saved.
                this.LogError($"Error while finishing pipeline task {finishedTaskId}#{taskPipelineId}#: { e.Message}");
                finishedTaskState = ExecutionStates.Succeeded;
            }

            // With an empty task id nothing is recorded, but the notification below is still sent.
            if (!string.IsNullOrEmpty(finishedTaskId))
            {
                // The Succeeded and Failed state values are passed in so the command can compare
                // stored task states against them.
                this.dataBaseCommandExecution.ExecuteCommand("core.addTaskPipelineFinishedTask", new Dictionary<string, object>
                {
                    {"@PipelineId", taskPipelineId},
                    {"@TaskId", finishedTaskId},
                    {"@State", finishedTaskState},
                    {"@Configuration", this.objectSerializer.Serialize(finishedTaskConfiguration, true)},
                    {"@MinFinishedTaskState", ExecutionStates.Succeeded},
                    {"@FailedTaskState", ExecutionStates.Failed},
                    {"@FinishTime", this.currentTime.GetCurrentUtcTime()}
                });
                this.LogDebug($"#{taskPipelineId}# Task {finishedTaskId} finished with state {finishedTaskState}");
            }
            this.notifyTaskPipelineStatusChanged(taskPipelineId);
        }

        /// <summary>
        /// Returns 0 when the command yields no table or no row; otherwise reads the first column
        /// of the first row as an int.
        /// </summary>
        public int GetPipelineType(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineType", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                if (dataSet.Tables.Count < 1 || dataSet.Tables[0].Rows.Count < 1)
                    return 0;

                return (int)dataSet.Tables[0].Rows[0][0];
            }
        }

        /// <summary>
        /// Returns null unless there are at least two tables and a pipeline row. Name and
        /// description are cast directly, so DBNull in either column throws.
        /// </summary>
        public TaskPipelineDefinitionData GetPipelineDefinition(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getTaskPipelineDefinition", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                if (dataSet.Tables.Count < 2 || dataSet.Tables[0].Rows.Count < 1)
                    return null;

                return new TaskPipelineDefinitionData
                {
                    PipelineType = (int) dataSet.Tables[0].Rows[0]["_type"],
                    Name = this.objectSerializer.Deserialize<LanguageStringData>((string) dataSet.Tables[0].Rows[0]["_name"], false),
                    Description = this.objectSerializer.Deserialize<LanguageStringData>((string) dataSet.Tables[0].Rows[0]["_description"], false),
                    Tasks = this.convertSqlTableToPipelineTasks(dataSet.Tables[1])
                };
            }
        }

        /// <summary>
        /// With anything other than one table holding one row, or a null value, the text null goes
        /// through the replacements and the deserializer.
        /// </summary>
        public object GetPipelineConfiguration(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineConfiguration", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                var serializedPipelineConfiguration = dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1
                    ? this.CastValue<string>(dataSet.Tables[0].Rows[0][0]) ?? "null"
                    : "null";

                foreach (var (regex, replacement) in this.taskPipelineConfigurationReplacements)
                {
                    serializedPipelineConfiguration = regex.Replace(serializedPipelineConfiguration, replacement);
                }

                return objectSerializer.Deserialize<object>(serializedPipelineConfiguration, true);
            }
        }
        
        /// <summary>
        /// Returns null unless exactly one table with exactly one row comes back.
        /// </summary>
        public TaskScheduleData GetPipelineSchedule(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineSchedule", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1
                    ? objectSerializer.Deserialize<TaskScheduleData>(this.CastValue<string>(dataSet.Tables[0].Rows[0][0]) ?? "null", true)
                    : null;
            }
        }

        /// <summary>
        /// Ids with no returned row are absent from the result. A repeated _id in the rows makes
        /// ToDictionary throw ArgumentException.
        /// </summary>
        public Dictionary<Guid, TaskScheduleData> GetPipelinesSchedule(Guid[] taskPipelineIds)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelinesSchedule", new Dictionary<string, object> { { "@PipelineIds", taskPipelineIds } }))
            {
                return dataSet.Tables[0].Rows.OfType<DataRow>().ToDictionary(
                    dataRow => this.CastValue<Guid>(dataRow["_id"]), 
                    dataRow => objectSerializer.Deserialize<TaskScheduleData>(this.CastValue<string>(dataRow["_schedule"]) ?? "null", true)
                );
            }
        }

        /// <summary>
        /// Broadcasts a schedule change directly, outside the per-pipeline status throttle.
        /// </summary>
        public void SetPipelineSchedule(Guid taskPipelineId, TaskScheduleData pipelineSchedule)
        {
            this.dataBaseCommandExecution.QueryCommand("core.setPipelineSchedule", new Dictionary<string, object>
            {
                {"@PipelineId", taskPipelineId},
                {"@Schedule", objectSerializer.Serialize(pipelineSchedule, true)}
            });

            notification.BroadcastNotify("welvanix.taskSchedules.taskScheduleChanged", taskPipelineId);
        }

        /// <summary>
        /// Returns null when no row comes back, which CalculatePipelineVariable treats as a missing
        /// pipeline.
        /// </summary>
        public Dictionary<string, object> GetVariables(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineVariables", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                return dataSet.Tables.Count >= 1 && dataSet.Tables[0].Rows.Count >= 1
                    ? objectSerializer.Deserialize<Dictionary<string, object>>(this.CastValue<string>(dataSet.Tables[0].Rows[0][0]), true)
                    : null;
            }
        }

        /// <summary>
        /// Throws when the pipeline row is missing. Table 1 is read without checking that it
        /// exists.
        /// </summary>
        public TaskPipelineStatusData GetTaskPipelineStatus(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getPipelineStatus", new Dictionary<string, object> { { "@PipelineId", taskPipelineId } }))
            {
                if (dataSet.Tables.Count == 0 || dataSet.Tables[0].Rows.Count == 0)
                    throw new Exception("Pipeline does not exist!");

                var startTime = this.GetUtcTime(this.CastValue<DateTime>(dataSet.Tables[0].Rows[0]["_start_time"]));
                var finishTime = this.GetUtcTime(this.CastValue<DateTime>(dataSet.Tables[0].Rows[0]["_finish_time"]));
                return new TaskPipelineStatusData
                {
                    StartTime = startTime,
                    ExecutionSeconds = finishTime > startTime
                        ? Convert.ToInt32(finishTime.Subtract(startTime).TotalSeconds)
                        :
                        Convert.ToInt32(this.currentTime.GetCurrentUtcTime().Subtract(startTime).TotalSeconds),
                    FinishedTaskIds = dataSet.Tables[1].Rows.Cast<DataRow>()
                        .Where(row => this.CastValue<int>(row["_state"]) >= ExecutionStates.Succeeded)
                        .Select(row => this.CastValue<string>(row["_task_id"])).ToArray(),
                    ExecutingTaskIds = dataSet.Tables[1].Rows.Cast<DataRow>()
                        .Where(row => this.CastValue<int>(row["_state"]) == ExecutionStates.Executing)
                        .Select(row => this.CastValue<string>(row["_task_id"])).ToArray(),
                    WaitingTaskIds = dataSet.Tables[1].Rows.Cast<DataRow>()
                        .Where(row => this.CastValue<int>(row["_state"]) == ExecutionStates.Waiting)
                        .Select(row => this.CastValue<string>(row["_task_id"])).ToArray(),
                    IsFailed = dataSet.Tables[1].Rows.Cast<DataRow>()
                        .Any(row => this.CastValue<int>(row["_state"]) == ExecutionStates.Failed)
                };
            }
        }

        /// <summary>
        /// The pipeline and tasks filters are passed as SQL fragments built from the id; hidden
        /// tasks are excluded by the fragment and again by getTaskExecutionStatus. Returns null
        /// when no pipeline row matches.
        /// </summary>
        public TaskPipelineExecutionStatusData GetTaskPipelineExecutionStatus(Guid taskPipelineId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getTaskPipelineExecutionStatusList",
                new Dictionary<string, object>
                {
                    {"$$WHERE_PIPELINES$$", $"P.[_id] = '{taskPipelineId}'"},
                    {"$$WHERE_PIPELINE_TASKS$$", $"PT.[_pipeline_id] = '{taskPipelineId}' AND PT.[_is_hidden] = 0"}
                }))
            {
                return this.calculatePipelineExecutionStatus(dataSet).FirstOrDefault();
            }
        }

        /// <summary>
        /// Evaluates the expression over all current pipeline variables, stores the result under
        /// variableName, replacing any earlier value, saves the full set and notifies. An
        /// evaluation exception propagates before anything is saved.
        /// </summary>
        public object CalculatePipelineVariable(Guid taskPipelineId, string variableName, string expression)
        {
            var variables = this.GetVariables(taskPipelineId);
            if (variables == null)
            {
                this.LogWarning($"No variables found for task pipeline {taskPipelineId}");
                return null;
            }
            var expressionVariables = variables.Select(kvp => new ExpressionVariableData(kvp.Key, kvp.Value)).ToArray();
            var evaluationResult = this.expressionEvaluator.Evaluate<object>(expression, expressionVariables);
            variables[variableName] = evaluationResult;
            setPipelineVariables(taskPipelineId, variables);
            notifyTaskPipelineStatusChanged(taskPipelineId);
            return evaluationResult;
        }

        public void AddExecutingTaskMessages(Guid taskPipelineId, string taskId, TaskPipelineTaskMessageData[] warnings, TaskPipelineTaskMessageData[] errors)
        {
            var taskMessages = new Dictionary<string, InputTaskPipelineTaskMessageData>();
            var messages = new Dictionary<string, InputMessageData>();
            this.prepareTaskMessages(warnings, MessageSeverities.Warning, taskMessages, messages);
            this.prepareTaskMessages(errors, MessageSeverities.Error, taskMessages, messages);
            this.dataBaseCommandExecution.ExecuteCommand("core.addTaskPipelineTaskMessages", new Dictionary<string, object>
            {
                {"@PipelineId", taskPipelineId},
                {"@TaskId", taskId},
                {"@TaskMessages", taskMessages.Values.ToArray()},
                {"@Messages", messages.Values.ToArray()}
            });
            this.notifyTaskPipelineStatusChanged(taskPipelineId);
        }

        public void SetExecutingTaskStatusMessage(Guid taskPipelineId, string taskId, LanguageStringData statusMessage)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.setPipelineTaskStatusMessage", new Dictionary<string, object>
            {
                {"@PipelineId", taskPipelineId},
                {"@TaskId", taskId},
                {"@StatusMessage", objectSerializer.Serialize(statusMessage, true)}
            });
            this.notifyTaskPipelineStatusChanged(taskPipelineId);
        }

        /// <summary>
        /// Also stamps the finish time with the current time, so later duration calculations use
        /// the stored span instead of the running clock.
        /// </summary>
        public void SetResultExecutionState(Guid taskPipelineId, int resultExecutionState)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.setPipelineResultExecutionState", new Dictionary<string, object>
            {
                {"@PipelineId", taskPipelineId},
                {"@ResultExecutionState", resultExecutionState},
                {"@FinishTime", this.currentTime.GetCurrentUtcTime().ToSqlDateTime()}
            });
            this.notifyTaskPipelineStatusChanged(taskPipelineId);
        }

        /// <summary>
        /// Returns true when the command returns exactly one table with one row. The notification
        /// is attempted whether or not the start was accepted.
        /// </summary>
        public bool AddStartedTaskId(Guid taskPipelineId, string startedTaskId)
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.addTaskPipelineStartedTask",
                new Dictionary<string, object>
                {
                    {"@PipelineId", taskPipelineId},
                    {"@TaskId", startedTaskId},
                    {"@StartedState", ExecutionStates.Executing}
                }))
            {
                this.notifyTaskPipelineStatusChanged(taskPipelineId);
                return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1;
            }
        }

        /// <summary>
        /// The filter fragments use unaliased column names. The deletion broadcast is not
        /// throttled, and the throttle entry for the id stays in the dictionary.
        /// </summary>
        public void DeleteTaskPipeline(Guid taskPipelineId)
        {
            this.dataBaseCommandExecution.ExecuteCommand("core.deleteTaskPipeline", new Dictionary<string, object>
            {
                {"$$WHERE_PIPELINES$$", $"[_id] = '{taskPipelineId}'"},
                {"$$WHERE_PIPELINE_TASKS$$", $"[_pipeline_id] = '{taskPipelineId}'"}
            });
            notification.BroadcastNotify("welvanix.taskPipelines.taskPipelineDeleted", taskPipelineId);
        }

        /// <summary>
        /// Uses always-true pipeline filter 1 = 1 so every pipeline is returned, with hidden tasks
        /// excluded.
        /// </summary>
        public TaskPipelineExecutionStatusData[] GetTaskPipelineExecutionStatusList()
        {
            using (var dataSet = this.dataBaseCommandExecution.QueryCommand("core.getTaskPipelineExecutionStatusList",
                new Dictionary<string, object>
                {
                    {"$$WHERE_PIPELINES$$", $"1 = 1"},
                    {"$$WHERE_PIPELINE_TASKS$$", $"PT.[_is_hidden] = 0"}
                }))
            {
                return this.calculatePipelineExecutionStatus(dataSet).ToArray();
            }
        }

        /// <summary>
        /// The default count of int.MaxValue passes through the clamp unchanged; technologyId and
        /// nativeCode are forwarded as given, including their default of 0.
        /// </summary>
        public TaskObjectMessagesData[] GetTaskWarningMessages(Guid taskPipelineId, string taskId, int technologyId = 0,
            int nativeCode = 0, int startIndex = 0, int count = int.MaxValue)
        {
            return this.getFilteredTaskMessages(taskPipelineId, taskId, MessageSeverities.Warning, technologyId, nativeCode, startIndex, count);
        }

        /// <summary>
        /// Same query as GetTaskWarningMessages with the Error severity.
        /// </summary>
        public TaskObjectMessagesData[] GetTaskErrorMessages(Guid taskPipelineId, string taskId, int technologyId = 0, int nativeCode = 0, int startIndex = 0, int count = int.MaxValue)
        {
            return this.getFilteredTaskMessages(taskPipelineId, taskId, MessageSeverities.Error, technologyId, nativeCode, startIndex, count);
        }

        #endregion
    }
}
