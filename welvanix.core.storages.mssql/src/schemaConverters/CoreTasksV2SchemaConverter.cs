using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data;
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.core.storages.mssql.constants;
using welvanix.core.storages.mssql.extensions;

#pragma warning disable 0618
namespace welvanix.core.storages.mssql.schemaConverters
{
    /// <summary>
    ///     Converts the Core 2.x task pipeline data to the Core 3 schema.
    /// </summary>
    public sealed class CoreTasksV2SchemaConverter
    {
        /// <summary>
        /// Holds the name of the generated command between PrepareSchema and FinalizeSchema;
        /// FinalizeSchema runs whatever name is stored here, so it must be set by a prior
        /// PrepareSchema call on the same instance.
        /// </summary>
        private string commandId = string.Empty;

        #region Public Methods

        /// <summary>
        ///     Prepares the schema conversion.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="dataBaseCommandExecution">The database command execution service.</param>
        public void PrepareSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
        {
            // Any failure while reading or building the script is logged and rethrown, so no
            // command is registered and the caller learns that preparation failed.
            try
            {
                var dataBaseCommandCollection = serviceManager.GetFeature<IDataBaseCommandCollection>();
                var objectSerializer = serviceManager.GetFeature<IObjectSerializer>();
                using (var dataSet = dataBaseCommandExecution.QueryCommand("core.schema.converter.v3.getAllTaskPipelines", new Dictionary<string, object>()))
                {
                    // A fresh name per run keeps each generated script distinct from any command
                    // registered by an earlier run.
                    commandId = $"core.schema.converter.v3.{Guid.NewGuid()}";
                    // Expects the first column of each row to hold the pipeline as a JSON string;
                    // the cast throws on a non-string value, and the whole conversion is abandoned
                    // through the catch below.
                    var taskPipelines = dataSet.Tables[0]
                        .Rows
                        .Cast<DataRow>()
                        .Select(dataRow => objectSerializer.Deserialize<TaskPipelineDataV2>(convertJson((string)dataRow.ItemArray[0])))
                        .ToArray();
                    // The script is registered as a command with no parameters, because every
                    // value is written directly into the SQL text.
                    dataBaseCommandCollection.RegisterCommands(new[]
                    {
                        new DataBaseCommandData
                        {
                            Name = commandId,
                            Parameters = new DataBaseCommandParameterData[0],
                            SqlCommandText = BuildConvertCommandText(objectSerializer, serviceManager.GetFeature<IHashing>(), taskPipelines)
                        }
                    });
                }
            }
            catch (Exception exception)
            {
                // The logger is optional; when it is not available, the failure is only rethrown.
                serviceManager
                    .GetFeature<ILogger>()?
                    .Error(nameof(CoreTasksV2SchemaConverter), $"Failed to create convert-script for pipeline data: {exception.Message}");
                throw;
            }
        }

        /// <summary>
        /// Rewrites the stored JSON type markers so the serializer produces the nested
        /// TaskPipelineDataV2 instead of the old type, and removes one embedded anonymous type
        /// marker entirely.
        /// </summary>
        private string convertJson(string data)
        {
            var replacements = new Dictionary<string, string>
            {
                {
                    "\"$type\":\"welvanix.core.framework.data.tasks.TaskPipelineData, welvanix.core.framework\"",
                    "\"$type\":\"welvanix.core.storages.mssql.schemaConverters.CoreTasksV2SchemaConverter+TaskPipelineDataV2, welvanix.core.storages.mssql\""
                },
                {
                    "\"$type\":\"<>f__AnonymousType0`10[[System.Guid, mscorlib],[System.String, mscorlib],[System.String, mscorlib],[System.Int32, mscorlib],[System.Int32, mscorlib],[System.Int32, mscorlib],[System.Int32, mscorlib],[System.Guid, mscorlib],[welvanix.technologies.core.data.modification.ModifyActionData[], welvanix.technologies.core],[System.Collections.Generic.Dictionary`2[[System.Guid, mscorlib],[System.Collections.Generic.Dictionary`2[[System.String, mscorlib],[System.String, mscorlib]], mscorlib]], mscorlib]], welvanix.technologies.core\",",
                    string.Empty
                }
            };
            foreach (var replacement in replacements)
            {
                // The replacements are plain ordinal text matches, so a marker with different
                // spacing or assembly naming stays unchanged.
                data = data.Replace(replacement.Key, replacement.Value);
            }
            return data;
        }

        /// <summary>
        ///     Finalizes the schema.
        /// </summary>
        /// <param name="serviceManager">The service manager.</param>
        /// <param name="dataBaseCommandExecution">The database command execution service.</param>
        public void FinalizeSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
        {
            try
            {
                // Runs the script registered by PrepareSchema; if preparation failed, commandId
                // still holds its earlier value.
                dataBaseCommandExecution.ExecuteCommand(commandId);
            }
            catch (Exception exception)
            {
                serviceManager
                    .GetFeature<ILogger>()?
                    .Error(nameof(CoreTasksV2SchemaConverter), $"Failed to convert pipeline data: {exception.Message}");
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Builds the convert command text.
        /// </summary>
        /// <param name="objectSerializer">The object serializer.</param>
        /// <param name="hashing">The hashing service.</param>
        /// <param name="taskPipelines">The task pipeline data.</param>
        /// <returns>The command text.</returns>
        public string BuildConvertCommandText(IObjectSerializer objectSerializer, IHashing hashing, TaskPipelineDataV2[] taskPipelines)
        {
            var commandText = new System.Text.StringBuilder();
            // Dates are written without a time zone or fractional seconds, so 2020-03-05
            // 14:07:09.750 is stored as '2020-03-05 14:07:09'.
            var format = "yyyy-MM-dd HH:mm:ss";
            foreach (var taskPipeline in taskPipelines)
            {
                // The variables are declared again for every pipeline; this only works because the
                // GO below closes each batch, which ends the scope of its variables.
                commandText.AppendLine("DECLARE @TaskId [int];");
                commandText.AppendLine("DECLARE @Messages [core].[MessageTableType];");
                commandText.AppendLine("DECLARE @IdHashes [core].[IdHashTableType];");
                // Values are inlined into the SQL as literals; ToNVarChar is applied to each
                // serialized string placed inside N'...' quotes.
                commandText.AppendLine(
                    $"INSERT INTO [tasks].[_pipelines] ([_id], [_type], [_configuration], [_start_time], [_finish_time], [_result_execution_state], [_definition], [_variables]) " +
                    $"VALUES ('{taskPipeline.pipelineId}', {taskPipeline.taskPipelineDefinition.PipelineType}, N'{objectSerializer.Serialize(taskPipeline.pipelineConfiguration).ToNVarChar()}', '{taskPipeline.startTime.ToString(format)}', '{taskPipeline.finishTime.ToString(format)}', {taskPipeline.resultExecutionState}, N'{objectSerializer.Serialize(taskPipeline.taskPipelineDefinition).ToNVarChar()}', N'{objectSerializer.Serialize(taskPipeline.variables).ToNVarChar()}');");
                // Only tasks listed in the definition get rows; status entries for task ids
                // outside it are ignored.
                foreach (var taskPipelineTaskData in taskPipeline.taskPipelineDefinition.Tasks)
                {
                    buildTaskCommandText(objectSerializer, hashing, taskPipeline, taskPipelineTaskData, commandText);
                }

                // GO is a batch separator, so the command runner has to split the script on it.
                commandText.AppendLine("GO");
            }

            return commandText.ToString();
        }

        /// <summary>
        ///     Builds the task command text.
        /// </summary>
        /// <param name="objectSerializer">The object serializer.</param>
        /// <param name="hashing">The hashing service.</param>
        /// <param name="taskPipeline">The task pipeline data.</param>
        /// <param name="task">The task data.</param>
        /// <param name="commandText">The command text.</param>
        private void buildTaskCommandText(IObjectSerializer objectSerializer, IHashing hashing, TaskPipelineDataV2 taskPipeline, TaskPipelineTaskItemConfigurationData task, System.Text.StringBuilder commandText)
        {
            // A missing status message leaves statusMessage null, and that null is still
            // serialized into the row.
            taskPipeline.taskStatusMessages.TryGetValue(task.TaskId, out var statusMessage);
            // The checks run in priority order: a failed previous result wins over finished,
            // finished wins over started, and anything else is pending.
            var taskState = task.Configuration.PreviousResult?.TaskState == TaskStates.Failed
                ? ExecutionStates.Failed
                : taskPipeline.finishedTaskIds.Contains(task.TaskId)
                    ? ExecutionStates.Succeeded
                    : taskPipeline.startedTaskIds.Contains(task.TaskId)
                        ? ExecutionStates.Executing
                        : ExecutionStates.Waiting;

            commandText.AppendLine(
                "INSERT INTO [tasks].[_pipeline_tasks] ([_pipeline_id], [_task_id], [_name], [_description], [_ratio], [_state], [_configuration], [_status_message]) " +
                $"VALUES ('{taskPipeline.pipelineId}', N'{task.TaskId.ToNVarChar()}', N'{objectSerializer.Serialize(task.Name).ToNVarChar()}', N'{objectSerializer.Serialize(task.Description).ToNVarChar()}', {task.Ratio}, {taskState}, N'{objectSerializer.Serialize(task.Configuration).ToNVarChar()}', N'{objectSerializer.Serialize(statusMessage).ToNVarChar()}') ");
            // Captures the identity of the task row just inserted, and the message mappings below
            // refer to it, so this line must follow the task insert directly.
            commandText.AppendLine("SELECT @TaskId = SCOPE_IDENTITY();");
            // Warnings are added before errors; an empty set of messages adds no SQL.
            if (taskPipeline.taskObjectWarnings.TryGetValue(task.TaskId, out var objectWarnings)
                && objectWarnings.Count > 0)
            {
                buildTaskObjectMessagesCommandText(objectSerializer, hashing, objectWarnings, MessageSeverities.Warning, commandText);
            }

            if (taskPipeline.taskObjectErrors.TryGetValue(task.TaskId, out var objectErrors) && objectErrors.Count > 0)
            {
                buildTaskObjectMessagesCommandText(objectSerializer, hashing, objectErrors, MessageSeverities.Error, commandText);
            }
        }

        /// <summary>
        ///     Builds the task object messages command text.
        /// </summary>
        /// <param name="objectSerializer">The object serializer.</param>
        /// <param name="hashing">The hashing service.</param>
        /// <param name="objectMessages">The object messages.</param>
        /// <param name="severity">The severity.</param>
        /// <param name="commandText">The command text.</param>
        private void buildTaskObjectMessagesCommandText(IObjectSerializer objectSerializer, IHashing hashing, Dictionary<string, List<LanguageStringData>> objectMessages, int severity, System.Text.StringBuilder commandText)
        {
            // Each related object gets its own message set, so the table variables are cleared
            // first to stop messages from the previous object being mapped again.
            foreach (var objectMessage in objectMessages)
            {
                commandText.AppendLine("DELETE @Messages;");
                commandText.AppendLine("DELETE @IdHashes;");
                foreach (var message in objectMessage.Value)
                {
                    var messageData = new MessageData
                    {
                        Message = message,
                        TechnologyId = 2,
                        NativeCode = 0,
                        NativeMessage = string.Empty
                    };
                    // The hash covers the whole message record, so identical texts share one hash,
                    // and the join after _add_messages matches on this value.
                    var hash = hashing.GenerateHash(objectSerializer.Serialize(messageData)).ToHexString();
                    commandText.AppendLine($"INSERT INTO @Messages ([_hash], [_message], [_technology_id], [_native_code], [_native_message]) VALUES (0x{hash}, N'{objectSerializer.Serialize(message).ToNVarChar()}', 2, 0, N''); ");
                }

                commandText.AppendLine("INSERT INTO @IdHashes EXECUTE [core].[_add_messages] @Messages;");
                // The serialized key is used both for the hash and for the stored reference, so
                // both must come from the same string.
                var relatedObjectReference = objectSerializer.Serialize(objectMessage.Key);
                // The mapping hash input combines severity, technology 2, type 1073741856 and the
                // reference, for example "1:2:1073741856:<reference>", and the literals inserted
                // here must match those in that string.
                commandText.AppendLine("INSERT INTO [tasks].[_pipeline_task_message_mappings] ([_task_id], [_message_id], [_hash], [_severity], [_related_object_reference], [_related_object_type], [_related_object_technology_id]) " +
                                       "SELECT @TaskId, " +
                                       "       IH.[_id], " +
                                       $"       0x{hashing.GenerateHash($"{severity}:2:1073741856:{relatedObjectReference}").ToHexString()}, " +
                                       $"       {severity}, " +
                                       $"       N'{relatedObjectReference.ToNVarChar()}', " +
                                       "       1073741856, " +
                                       "       2" +
                                       "FROM @Messages AS M INNER JOIN @IdHashes AS IH ON (M.[_hash] = IH.[_hash])");
            }
        }

        #endregion

        /// <summary>
        ///     The task pipeline data v2.
        /// </summary>
        public sealed class TaskPipelineDataV2
        {
            #region Public Properties

            /// <summary>
            ///     Gets or sets the pipeline identifier.
            /// </summary>
            /// <value>
            ///     The pipeline identifier.
            /// </value>
            public Guid pipelineId;

            /// <summary>
            ///     Gets or sets the pipeline configuration.
            /// </summary>
            /// <value>
            ///     The pipeline configuration.
            /// </value>
            public object pipelineConfiguration;

            /// <summary>
            ///     Gets or sets the variables.
            /// </summary>
            /// <value>
            ///     The variables.
            /// </value>
            public Dictionary<string, object> variables;

            /// <summary>
            ///     Gets or sets the start time.
            /// </summary>
            /// <value>
            ///     The start time.
            /// </value>
            public DateTime startTime;

            /// <summary>
            ///     Gets or sets the task pipeline definition.
            /// </summary>
            /// <value>
            ///     The task pipeline definition.
            /// </value>
            public TaskPipelineDefinitionData taskPipelineDefinition;

            /// <summary>
            ///     Gets or sets the result execution state.
            /// </summary>
            /// <value>
            ///     The result execution state.
            /// </value>
            public int resultExecutionState;

            /// <summary>
            ///     Gets or sets the schedule.
            /// </summary>
            /// <value>
            ///     The schedule.
            /// </value>
            public TaskScheduleData schedule;

            /// <summary>
            ///     Gets the finished task identifiers.
            /// </summary>
            /// <value>
            ///     The finished task identifiers.
            /// </value>
            public HashSet<string> finishedTaskIds = new HashSet<string>();

            /// <summary>
            ///     Gets the started task identifiers.
            /// </summary>
            /// <value>
            ///     The started task identifiers.
            /// </value>
            public HashSet<string> startedTaskIds = new HashSet<string>();

            /// <summary>
            ///     Gets the task status messages.
            /// </summary>
            /// <value>
            ///     The task status messages.
            /// </value>
            public Dictionary<string, LanguageStringData> taskStatusMessages = new Dictionary<string, LanguageStringData>();

            /// <summary>
            ///     Gets the task object errors.
            /// </summary>
            /// <value>
            ///     The task object errors.
            /// </value>
            public Dictionary<string, Dictionary<string, List<LanguageStringData>>> taskObjectErrors = new Dictionary<string, Dictionary<string, List<LanguageStringData>>>();

            /// <summary>
            ///     Gets the task object warnings.
            /// </summary>
            /// <value>
            ///     The task object warnings.
            /// </value>
            public Dictionary<string, Dictionary<string, List<LanguageStringData>>> taskObjectWarnings = new Dictionary<string, Dictionary<string, List<LanguageStringData>>>();

            /// <summary>
            ///     Gets the pipeline failures.
            /// </summary>
            /// <value>
            ///     The pipeline failures.
            /// </value>
            public List<LanguageStringData> pipelineFailures = new List<LanguageStringData>();

            /// <summary>
            ///     Gets or sets the finish time.
            /// </summary>
            /// <value>
            ///     The finish time.
            /// </value>
            public DateTime finishTime = DateTime.MinValue;

            #endregion
        }
    }
}
#pragma warning restore 0618
