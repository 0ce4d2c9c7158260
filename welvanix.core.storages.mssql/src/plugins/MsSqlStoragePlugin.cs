/*
 * Supplies the SQL Server storage services to the plugin host and sets up the database work around
 * them. GetPluginServices builds one array of service instances, finds a schema manager in the
 * caller's list joined with that array, registers three schemas and two upgrade converters for the
 * tasks schema, and registers converters on the command collection service that turn typed input
 * arrays into DataTables for table-valued parameters. It then removes from the caller's list every
 * service of ten claim and storage interfaces and returns its own array, so the caller's list is
 * changed in place as well as receiving a result. The generic helper registerTableParameterType
 * builds the four ordered single-value table types, and RegisterExternalResources does nothing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using welvanix.core.framework.data.database;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.database;
using welvanix.core.storages.mssql.data;
using welvanix.core.storages.mssql.schemaConverters;
using welvanix.core.storages.mssql.services;

namespace welvanix.core.storages.mssql.plugins
{
    /// <summary>
    /// Storage plugin that supplies the SQL Server backed services, registers the core, tasks and
    /// scripts schemas with their upgrade steps, and maps input arrays to table-valued parameter
    /// types.
    /// </summary>
    public sealed class MsSqlStoragePlugin : Service, IStoragePlugin
    {
        /// <summary>
        /// Rank handed to the plugin host for ordering initialization; its meaning depends on how
        /// the host compares ranks.
        /// </summary>
        public int InitializationRank => 1000;

        /// <summary>
        /// Builds this plugin's services, registers schemas, converters and table types, then
        /// strips the caller's services that these replace from the passed list.
        /// </summary>
        public Service[] GetPluginServices(List<IFeature> services)
        {
            // Kept in a local because the table parameter converters below are registered on this
            // same instance after the array is built.
            var dataBaseCommandCollectionService = new MsSqlDataBaseCommandCollectionService();
            // Kept in a local so the claim cache wraps this exact storage instance rather than
            // another one.
            var claimStorageService = new MsSqlClaimStorageService();

            // Fifteen services in a fixed order; the command collection and claim storage entries
            // are the same objects held in the locals above, so registrations made on those locals
            // later in this method reach the returned services.
            var pluginServices = new Service[]
                                 {
                                     dataBaseCommandCollectionService,
                                     new MsSqlDataBaseCommandExecutionService(),

                                     claimStorageService,
                                     new ClaimCacheService(claimStorageService),

                                     new MsSqlCredentialStorageService(),

                                     new MsSqlTaskAgentStorageService(),
                                     new MsSqlTaskConfigurationStorageService(),
                                     new MsSqlTaskPipelineStorageService(),
                                     new MsSqlUniqueIdBlockStorageService(),
                                     new MsSqlUserSessionStorageService(),
                                     new MsSqlUserManagementStorageService(),
                                     new MsSqlScriptStorageService(),
                                     new MsSqlConfigurationStorageService(),
                                     new MsSqlDataBaseMaintenanceTaskService(),
                                     new MsSqlExecutionHistoryService()
                                 };

            // Searches the existing services together with this plugin's own, so a schema manager
            // supplied by either list is found.
            IDataBaseSchemaManager dataBaseSchemaManager = services.Concat(pluginServices).GetService<IDataBaseSchemaManager>();

            // Schemas are registered with priorities 0, 1 and 2, so core comes before tasks and
            // tasks before scripts wherever the manager orders by priority.
            dataBaseSchemaManager.RegisterSchema([new DataBaseSchemaData
                                                 {
                                                     // "core" and "tasks" also appear as the prefixes of
                                                     // the table type names registered below, and "tasks"
                                                     // is the SchemaId the two converters use, so
                                                     // renaming a schema id means renaming those strings
                                                     // too.
                                                     SchemaId = "core",
                                                     Priority = 0
                                                 },
                                                 new DataBaseSchemaData
                                                 {
                                                     SchemaId = "tasks",
                                                     Priority = 1
                                                 },
                                                 new DataBaseSchemaData
                                                 {
                                                     SchemaId = "scripts",
                                                     Priority = 2
                                                 }]);

            // One converter instance supplies both delegates, so any state it keeps between
            // PrepareSchema and FinalizeSchema is shared by the two calls of this step.
            var coreTasksV2SchemaConverter = new CoreTasksV2SchemaConverter();

            // Converter for the tasks schema targeting version 2; PrepareSchema and FinalizeSchema
            // are handed over as delegates from one converter instance.
            dataBaseSchemaManager.RegisterSchemaConverter(new DataBaseSchemaConverter
                                                          {
                                                              SchemaId = "tasks",
                                                              TargetSchemaVersion = 2,
                                                              PrepareSchema = coreTasksV2SchemaConverter.PrepareSchema,
                                                              FinalizeSchema = coreTasksV2SchemaConverter.FinalizeSchema
                                                          });

            // A separate instance from the version 2 converter, so the two upgrade steps share no
            // converter object.
            var coreTasksV4SchemaConverter = new CoreTasksV4SchemaConverter();

            // Second tasks converter targeting version 4, registered after the version 2 step;
            // both keep the same schema id and differ only in target version.
            dataBaseSchemaManager.RegisterSchemaConverter(new DataBaseSchemaConverter
                                                          {
                                                              SchemaId = "tasks",
                                                              TargetSchemaVersion = 4,
                                                              PrepareSchema = coreTasksV4SchemaConverter.PrepareSchema,
                                                              FinalizeSchema = coreTasksV4SchemaConverter.FinalizeSchema
                                                          });

            // Each ordered type gets a row per array element with its zero-based position in
            // _item_order, so SQL can restore input order; for example an array of three Guids
            // becomes rows 0, 1 and 2.
            registerTableParameterType<Guid>(dataBaseCommandCollectionService, "core.OrderedGuidTableType");
            // typeof(T) in the helper gives this table a string _value column; the name is the
            // table type the converted DataTable is registered under.
            registerTableParameterType<string>(dataBaseCommandCollectionService, "core.OrderedStringTableType");
            // Int32 in the name matches the int column the helper creates; the helper's cast
            // accepts only an int[] here.
            registerTableParameterType<int>(dataBaseCommandCollectionService, "core.OrderedInt32TableType");
            // The helper's cast requires a long[] for this name; an int[] passed here throws
            // rather than being widened, because the CLR does not convert between arrays of
            // different value types.
            registerTableParameterType<long>(dataBaseCommandCollectionService, "core.OrderedInt64TableType");

            // Unordered hash table type: a single _value column of byte arrays, one row per hash,
            // with no position stored.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "core.HashTableType",
                                                                        value =>
                                                                        {
                                                                            // The cast throws if the value is not a byte[][]; a
                                                                            // null array fails in the loop below, and an empty
                                                                            // array yields an empty table.
                                                                            var hashes = (byte[][])value;

                                                                            // A new table is built on each call, so every
                                                                            // parameter value gets its own rows and nothing is
                                                                            // kept from one call to the next.
                                                                            var resultTable = new DataTable("Results");

                                                                            // A single column, so each row holds exactly one
                                                                            // value.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_value", typeof(byte[]))
                                                                            ]);

                                                                            // Each hash goes to the params object[] overload as
                                                                            // one element, because a byte[] cannot stand in for
                                                                            // an object[]; a 32-byte hash is therefore one cell,
                                                                            // not 32 values.
                                                                            foreach (byte[] hash in hashes)
                                                                                resultTable.Rows.Add(hash);

                                                                            // The filled table is the converter's result for the
                                                                            // value; two hashes give a table of two rows.
                                                                            return resultTable;
                                                                        });

            // Same as the hash type but adds _item_order, so {h1, h2} becomes rows (h1, 0) and
            // (h2, 1).
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "core.OrderedHashTableType",
                                                                        value =>
                                                                        {
                                                                            // As in the unordered type, the cast throws unless
                                                                            // the value is a byte[][], and hashes.Length below
                                                                            // throws on a null array.
                                                                            var hashes = (byte[][])value;

                                                                            // Built fresh for every conversion, like the
                                                                            // unordered hash table.
                                                                            var resultTable = new DataTable("Results");

                                                                            // _item_order is an int column, matching the loop
                                                                            // index that fills it.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_value", typeof(byte[])),
                                                                                new DataColumn("_item_order", typeof(int))
                                                                            ]);

                                                                            // The index i is the position in the input array, so
                                                                            // the stored order is the input order; an empty
                                                                            // array skips the loop and returns a table with both
                                                                            // columns and no rows.
                                                                            for (int i = 0; i < hashes.Length; i++)
                                                                                resultTable.Rows.Add(hashes[i], i);

                                                                            return resultTable;
                                                                        });

            // Column order here must match the order of values passed to Rows.Add below, because
            // rows are filled by position, not by name.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "core.MessageTableType",
                                                                        value =>
                                                                        {
                                                                            // The cast throws unless the value is an
                                                                            // InputMessageData array, and a null array fails in
                                                                            // the foreach below.
                                                                            var messageMappingData = (InputMessageData[])value;

                                                                            var resultTable = new DataTable("values");

                                                                            // The values for _technology_id and _native_code
                                                                            // must convert to int when the row is added,
                                                                            // otherwise Rows.Add throws instead of storing them.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_hash", typeof(byte[])),
                                                                                new DataColumn("_message", typeof(string)),
                                                                                new DataColumn("_technology_id", typeof(int)),
                                                                                new DataColumn("_native_code", typeof(int)),
                                                                                new DataColumn("_native_message", typeof(string))
                                                                            ]);

                                                                            // One row per message in array order, with no
                                                                            // position column, so the table itself does not
                                                                            // record that order.
                                                                            foreach (InputMessageData messageData in messageMappingData)
                                                                                resultTable.Rows.Add(messageData.Hash,
                                                                                                     messageData.Message,
                                                                                                     messageData.TechnologyId,
                                                                                                     messageData.NativeCode,
                                                                                                     messageData.NativeMessage);

                                                                            // The table has five columns and one row per element
                                                                            // of the input array.
                                                                            return resultTable;
                                                                        });

            // Pair table: each element gives two values written side by side, with no position
            // column.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "core.Int32MappingTableType",
                                                                        value =>
                                                                        {
                                                                            // Each pair becomes one row of (_value1, _value2);
                                                                            // the cast throws unless the value is an
                                                                            // InputInt32MappingData array.
                                                                            var int32MappingData = (InputInt32MappingData[])value;

                                                                            // A new table for each conversion, as with the other
                                                                            // types.
                                                                            var resultTable = new DataTable("values");

                                                                            // Two int columns, filled by position from Value1
                                                                            // and Value2.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_value1", typeof(int)),
                                                                                new DataColumn("_value2", typeof(int)),
                                                                            ]);

                                                                            // Value1 goes to _value1 and Value2 to _value2;
                                                                            // swapping the two arguments would swap the columns
                                                                            // with no error, since both are ints.
                                                                            foreach (InputInt32MappingData int32Data in int32MappingData)
                                                                                resultTable.Rows.Add(int32Data.Value1, int32Data.Value2);

                                                                            return resultTable;
                                                                        });

            // A separate registration because the column types are long; an InputInt32MappingData
            // array passed under this name fails the cast below.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "core.Int64MappingTableType",
                                                                        value =>
                                                                        {
                                                                            // Same layout as the Int32 mapping type but with
                                                                            // 64-bit columns.
                                                                            var int64MappingData = (InputInt64MappingData[])value;

                                                                            // A new table for each conversion.
                                                                            var resultTable = new DataTable("values");

                                                                            // Both columns are long, so the values are stored as
                                                                            // 64-bit numbers.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_value1", typeof(long)),
                                                                                new DataColumn("_value2", typeof(long))
                                                                            ]);

                                                                            // Same positional mapping as the Int32 type: Value1
                                                                            // first, Value2 second.
                                                                            foreach (InputInt64MappingData int64Data in int64MappingData)
                                                                                resultTable.Rows.Add(int64Data.Value1, int64Data.Value2);

                                                                            return resultTable;
                                                                        });

            // Table type of the tasks schema, one row per pipeline task.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "tasks.TaskPipelineTaskTableType",
                                                                        value =>
                                                                        {
                                                                            // The cast throws unless the value is an
                                                                            // InputTaskPipelineTaskData array, and a null array
                                                                            // fails in the foreach below.
                                                                            var taskPipelineTaskData = (InputTaskPipelineTaskData[])value;

                                                                            // Built fresh on every call.
                                                                            var resultTable = new DataTable("values");

                                                                            // Twelve columns filled by position; the bool
                                                                            // IsHidden goes into an int column, so the DataTable
                                                                            // must convert it when the row is added.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_parent_task_id", typeof(string)),
                                                                                new DataColumn("_task_id", typeof(string)),
                                                                                new DataColumn("_name", typeof(string)),
                                                                                new DataColumn("_description", typeof(string)),
                                                                                new DataColumn("_is_hidden", typeof(int)),
                                                                                new DataColumn("_ratio", typeof(int)),
                                                                                new DataColumn("_state", typeof(int)),
                                                                                new DataColumn("_configuration", typeof(string)),
                                                                                new DataColumn("_finished_task_ids", typeof(string)),
                                                                                new DataColumn("_variable_calculation_expressions", typeof(string)),
                                                                                new DataColumn("_start_log_message", typeof(string)),
                                                                                new DataColumn("_finish_log_message", typeof(string))
                                                                            ]);

                                                                            // Argument order mirrors the column list entry by
                                                                            // entry, for example IsHidden fifth into _is_hidden
                                                                            // and Ratio sixth into _ratio, so adding a column
                                                                            // means adding its value at the same position.
                                                                            foreach (InputTaskPipelineTaskData taskData in taskPipelineTaskData)
                                                                                resultTable.Rows.Add(taskData.ParentTaskId,
                                                                                                     taskData.TaskId,
                                                                                                     taskData.Name,
                                                                                                     taskData.Description,
                                                                                                     taskData.IsHidden,
                                                                                                     taskData.Ratio,
                                                                                                     taskData.State,
                                                                                                     taskData.Configuration,
                                                                                                     taskData.FinishedTaskIds,
                                                                                                     taskData.VariableCalculationExpressions,
                                                                                                     taskData.StartLogMessage,
                                                                                                     taskData.FinishLogMessage);

                                                                            // One row per task, in array order.
                                                                            return resultTable;
                                                                        });

            // Message rows for pipeline tasks, in the tasks schema like the task table above.
            dataBaseCommandCollectionService.RegisterTableParameterType(string.Empty,
                                                                        "tasks.TaskPipelineTaskMessageTableType",
                                                                        value =>
                                                                        {
                                                                            // The cast throws unless the value is an
                                                                            // InputTaskPipelineTaskMessageData array; a null
                                                                            // array fails in the foreach.
                                                                            var taskPipelineTaskData = (InputTaskPipelineTaskMessageData[])value;

                                                                            // A new table for each conversion.
                                                                            var resultTable = new DataTable("values");

                                                                            // Six columns filled by position in the same order
                                                                            // as the Rows.Add call below.
                                                                            resultTable.Columns.AddRange([
                                                                                new DataColumn("_mapping_hash", typeof(byte[])),
                                                                                new DataColumn("_severity", typeof(int)),
                                                                                new DataColumn("_related_object_reference", typeof(string)),
                                                                                new DataColumn("_related_object_type", typeof(int)),
                                                                                new DataColumn("_related_object_technology_id", typeof(int)),
                                                                                new DataColumn("_message_hash", typeof(byte[]))
                                                                            ]);

                                                                            // MappingHash and MessageHash are two byte[] cells
                                                                            // of one row, given first and last to match the
                                                                            // first and last columns.
                                                                            foreach (InputTaskPipelineTaskMessageData taskData in taskPipelineTaskData)
                                                                                resultTable.Rows.Add(taskData.MappingHash,
                                                                                                     taskData.Severity,
                                                                                                     taskData.RelatedObjectReference,
                                                                                                     taskData.RelatedObjectType,
                                                                                                     taskData.RelatedObjectTechnologyId,
                                                                                                     taskData.MessageHash);

                                                                            // An empty input array gives the six columns and no
                                                                            // rows.
                                                                            return resultTable;
                                                                        });

            // These removals run after the plugin's own services are built and the schema manager
            // was looked up in the caller's list, so the replaced implementations are dropped only
            // at the end.
            services.RemoveAll(s => s is IClaimCache);
            // Each RemoveAll drops every entry of that interface, not only the first, so
            // duplicates in the caller's list all go.
            services.RemoveAll(s => s is IClaimStorage);
            services.RemoveAll(s => s is ICredentialStorage);
            // A service that implements several of these interfaces is removed by the first
            // matching call, and later calls find nothing more to remove for it.
            services.RemoveAll(s => s is ITaskConfigurationStorage);
            services.RemoveAll(s => s is ITaskPipelineStorage);
            services.RemoveAll(s => s is ITaskAgentStorage);
            services.RemoveAll(s => s is IUniqueIdBlockStorage);
            services.RemoveAll(s => s is IUserSessionStorage);
            services.RemoveAll(s => s is IUserManagementStorage);
            // Only the caller's list is filtered; the plugin's array is a separate collection, so
            // its services are not affected by these removals.
            services.RemoveAll(s => s is IScriptStorage);

            // The caller gets this array back and finds its own list already filtered in place.
            return pluginServices;
        }

        /// <summary>
        /// No external resources are registered by this plugin.
        /// </summary>
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }

        /// <summary>
        /// Registers a table type for an array of T, storing each value with its zero-based index
        /// in _item_order.
        /// </summary>
        private void registerTableParameterType<T>(MsSqlDataBaseCommandCollectionService commandCollection, string name)
        {
            // Every ordered single-value type goes through this one converter shape, so all four
            // store _value and _item_order the same way.
            commandCollection.RegisterTableParameterType(string.Empty,
                                                         name,
                                                         value =>
                                                         {
                                                             // The cast throws unless the value is exactly a T
                                                             // array.
                                                             var values = (T[])value;

                                                             // A new table for each conversion.
                                                             var resultTable = new DataTable("Results");

                                                             // typeof(T) makes the column type follow the type
                                                             // argument: Guid, string, int or long for the four
                                                             // calls above.
                                                             resultTable.Columns.AddRange([
                                                                 new DataColumn("_value", typeof(T)),
                                                                 new DataColumn("_item_order", typeof(int))
                                                             ]);

                                                             // Example: new[] { 7, 9 } gives rows (7, 0) and (9,
                                                             // 1); values.Length throws on a null array.
                                                             for (int i = 0; i < values.Length; i++)
                                                                 resultTable.Rows.Add(values[i], i);

                                                             // The number of rows always equals the length of the
                                                             // input array.
                                                             return resultTable;
                                                         });
        }
    }
}
