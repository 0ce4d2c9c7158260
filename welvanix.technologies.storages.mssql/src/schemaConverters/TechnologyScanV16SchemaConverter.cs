/*
 * Deletes resource scans that never finished during a schema upgrade, in two calls on one
 * instance. PrepareSchema reads all stored tasks through the core.dumpTasks query and turns the
 * resource-scan tasks among them into one SQL script. It registers that script as a database
 * command under a fresh GUID-based name and keeps the name in commandId. FinalizeSchema later runs
 * the command by that name, so PrepareSchema must be called first on the same object. Both methods
 * log failures and do not rethrow them.
 */
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.scanner;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace welvanix.technologies.storages.mssql.schemaConverters
{
    public sealed class TechnologyScanV16SchemaConverter
    {
        /// <summary>
        /// Shared between the two phases: set by PrepareSchema and read by FinalizeSchema.
        /// </summary>
        private string commandId = string.Empty;

        public void PrepareSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
        {
            try
            {
                var databaseCommands = serviceManager.GetFeature<IDataBaseCommandCollection>();
                var objectSerializer = serviceManager.GetFeature<IObjectSerializer>();

                // The query gets an empty parameter set, so every stored task comes back and the
                // filtering happens below.
                using(var dataSet = dataBaseCommandExecution.QueryCommand($"core.dumpTasks", new Dictionary<string, object>()))
                {
                    // The random suffix keeps this registration from clashing with any other
                    // command name.
                    commandId = $"technologies.schema.converter.v16.{Guid.NewGuid()}";

                    databaseCommands.RegisterCommands([new DataBaseCommandData
                                                        {
                                                            Name = commandId,
                                                            Parameters = [],
                                                            SqlCommandText = BuildConvertCommandText(objectSerializer, dataSet)
                                                        }]);
                }
            }
            catch(Exception exception)
            {
                // The null-conditional call means an error goes unrecorded when no logger is
                // registered.
                serviceManager.GetFeature<ILogger>()?.Error(GetType().Name, $"Failed to create convert-script for deleting unfinished scans: {exception.Message}");
            }
        }

        private string BuildConvertCommandText(IObjectSerializer objectSerializer, DataSet dataSet)
        {
            var scriptBuilder = new StringBuilder();
            // HashSet.Add returns false for a ContextId already seen, so when two resource-scan
            // tasks share one context its statements are written only once.
            HashSet<Guid> usedContextIds = new HashSet<Guid>();
            // The table variable only lives within one batch, so the whole script has to run as
            // the single command registered above.
            scriptBuilder.AppendLine("DECLARE @RemovedTaskIds TABLE ([_id] [bigint]);");

            // Only the first result table is read, and each row's _json column holds one
            // serialized task configuration.
            foreach(DataRow dataRow in dataSet.Tables[0].Rows)
            {
                var taskConfiguration = objectSerializer.Deserialize<TaskConfigurationData>((string)dataRow["_json"]);
                if(taskConfiguration.TaskTypeId.Equals("welvanix.scanner.resource") && usedContextIds.Add(taskConfiguration.ContextId))
                {
                    // DELETE with OUTPUT removes the context's task rows and records their ids in
                    // the same statement, for the cleanup at the end.
                    scriptBuilder.AppendLine($"INSERT INTO @RemovedTaskIds SELECT [_id] FROM (DELETE [tasks].[_tasks_data] OUTPUT DELETED.[_id] WHERE [_context_id] = '{taskConfiguration.ContextId}') AS D;");

                    scriptBuilder.AppendLine($"DELETE [tasks].[_pipelines] WHERE [_id] = '{taskConfiguration.ContextId}';");
                    scriptBuilder.AppendLine($"DELETE [tasks].[_pipeline_tasks] WHERE [_pipeline_id] = '{taskConfiguration.ContextId}';");

                    // Serializing Parameter and reading it back as ResourceScanTaskParameter turns
                    // whatever object the first deserialization produced into the typed parameter.
                    var resourceScanTaskParameter = objectSerializer.Deserialize<ResourceScanTaskParameter>(objectSerializer.Serialize<object>(taskConfiguration.Parameter));
                    var scanId = resourceScanTaskParameter.ScanId;
                    scriptBuilder.AppendLine($"EXEC [technologies].[_delete_resource_scan] {scanId};");
                }
            }

            // These five deletes come after the loop because they need every id collected above.
            // If no resource-scan task was found, the table is empty and they remove nothing.
            scriptBuilder.AppendLine("DELETE [tasks].[_tasks_failed] WHERE [_id] IN (SELECT [_id] FROM @RemovedTaskIds);");
            scriptBuilder.AppendLine("DELETE [tasks].[_tasks_paused] WHERE [_id] IN (SELECT [_id] FROM @RemovedTaskIds);");
            scriptBuilder.AppendLine("DELETE [tasks].[_tasks_running] WHERE [_id] IN (SELECT [_id] FROM @RemovedTaskIds);");
            scriptBuilder.AppendLine("DELETE [tasks].[_tasks_succeeded] WHERE [_id] IN (SELECT [_id] FROM @RemovedTaskIds);");
            scriptBuilder.AppendLine("DELETE [tasks].[_tasks_waiting] WHERE [_id] IN (SELECT [_id] FROM @RemovedTaskIds);");

            return scriptBuilder.ToString();
        }

        public void FinalizeSchema(ServiceManager serviceManager, IDataBaseCommandExecution dataBaseCommandExecution)
        {
            try
            {
                // Runs the script registered under commandId without parameters.
                dataBaseCommandExecution.ExecuteCommand(commandId, null);
            }
            catch(Exception exception)
            {
                serviceManager.GetFeature<ILogger>()?.Error(nameof(TechnologyScanV16SchemaConverter), $"Failed to delete unfinished scans: {exception.Message}");
            }
        }
    }
}
