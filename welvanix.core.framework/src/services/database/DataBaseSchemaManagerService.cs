/*
 * Tracks registered database schemas and brings each one up to its required version at startup.
 * Schemas and converters must be registered before run level Initialize. Initialize then derives
 * each schema's required version from setup command ids ending in a version number and from
 * converter target versions. Startup classifies the storage instance, reads the stored version of
 * every schema and refuses to run against a newer database. It creates the database if it is
 * missing, runs the version scripts in priority order, optionally records them into a script file,
 * and finally stores a hash over all schema command texts as the version of schema "#".
 */
namespace welvanix.core.framework.services.database
{
    using System;
    using welvanix.core.framework.constants.system;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.constants.services;
    using welvanix.core.framework.data.database;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.configuration;
    using welvanix.core.framework.interfaces.database;
    using welvanix.core.framework.interfaces.io;
    using welvanix.core.framework.interfaces.program;
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.interfaces.storage;
    using welvanix.core.framework.interfaces.system;

    public sealed class DataBaseSchemaManagerService : Service, IDataBaseSchemaManager, IFeature
    {
        /// <summary>
        /// Sum of the hash codes of all schema command texts, computed on the first call to
        /// GetSchemaHashCode. A value of 0 means not yet computed; once non-zero it is returned as
        /// is, even if command ids are added later.
        /// </summary>
        private int schemaHashCode = 0;

        /// <summary>
        /// Version stored in the database for each schema id; 0 from registration until Startup
        /// reads the real value.
        /// </summary>
        private readonly Dictionary<string, int> currentSchemaVersions = [];
        private readonly Dictionary<string, List<DataBaseSchemaConverter>> registeredSchemaConverters = [];
        /// <summary>
        /// Schema id, then version, then the setup command ids for that version; filled in
        /// Initialize and used by upgradeSchemaVersion and the hash.
        /// </summary>
        private readonly Dictionary<string, Dictionary<int, List<string>>> registeredSchemaCommandIds = [];
        private readonly Dictionary<string, DataBaseSchemaData> registeredSchemas = [];
        /// <summary>
        /// Highest version found among command ids and converters; -1 until Initialize raises it.
        /// </summary>
        private readonly Dictionary<string, int> requiredSchemaVersions = [];

        [InjectedService(RunLevel.Initialize)] private IStorageProperties storageProperties;
        [InjectedService(RunLevel.Initialize)] private IDataBaseCommandCollection dataBaseCommandCollection;
        [InjectedService(RunLevel.Load)] private IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Load)] private IFileSystem fileSystem;
        [InjectedService(RunLevel.Startup)] private IDataBaseCommandExecution dataBaseCommandExecution;
        [InjectedService(RunLevel.Startup)] private IProgram program;
        [InjectedService(RunLevel.Load)] private ISystemHealthClient systemHealthClient;
        [InjectedService(RunLevel.Load)] private ISystemControl systemControl;
        [InjectedService(RunLevel.Initialize)] private IDataBaseSchemaUpdateProgress dataBaseSchemaUpdateProgress;

        public void RegisterSchema(DataBaseSchemaData[] dataBaseSchemas)
        {
            // Initialize reads the registered schemas only once, so later registrations would get
            // no required version. A ServiceManager that is still null counts as early enough.
            if (ServiceManager != null && ServiceManager.CurrentRunLevel >= RunLevel.Initialize)
                throw new Exception("database schemas must be registered until run level Register!");

            foreach (DataBaseSchemaData dataBaseSchema in dataBaseSchemas)
            {
                var schemaId = dataBaseSchema.SchemaId;
                // A duplicate id throws, including a duplicate within the same array; schemas
                // added earlier in the same call stay registered.
                if (currentSchemaVersions.ContainsKey(schemaId))
                    throw new Exception("database schema id " + schemaId + " already exists!");

                registeredSchemas.Add(schemaId, dataBaseSchema);
                currentSchemaVersions.Add(schemaId, 0);
                requiredSchemaVersions.Add(schemaId, -1);
            }
        }

        public void RegisterSchemaConverter(DataBaseSchemaConverter dataBaseSchemaConverter)
        {
            if (ServiceManager != null && ServiceManager.CurrentRunLevel >= RunLevel.Initialize)
                throw new Exception("database schema converter must be registered until run level Register!");

            // Converters for a schema are kept in registration order. Several converters may
            // target one version, but Startup only uses the first match.
            if (!registeredSchemaConverters.TryGetValue(dataBaseSchemaConverter.SchemaId, out var schemaConverters))
            {
                schemaConverters = [];
                registeredSchemaConverters.Add(dataBaseSchemaConverter.SchemaId, schemaConverters);
            }

            schemaConverters.Add(dataBaseSchemaConverter);
        }

        public int GetSchemaHashCode()
        {
            // The query flattens schema, then version, then command id lists. Each command text's
            // hash is added, so the result follows the texts, not only the ids.
            if (schemaHashCode == 0)
                foreach (var commandIds in from commandIdDictionary in registeredSchemaCommandIds.Values from commandIds in commandIdDictionary.Values select commandIds)
                    foreach (var commandId in commandIds)
                        schemaHashCode += dataBaseCommandCollection.GetCommandText(commandId).GetHashCode();

            return schemaHashCode;
        }

        protected override void Initialize()
        {
            base.Initialize();

            var dataBaseSchemas = registeredSchemas.Values.ToList();
            // Schemas are handled in ascending Priority. List.Sort is not stable, so schemas with
            // equal priority have no fixed order.
            dataBaseSchemas.Sort((s1, s2) => s1.Priority.CompareTo(s2.Priority));

            foreach (var dataBaseSchema in dataBaseSchemas)
            {
                // Get version and backward-compatible versions from registered data base upgrade command ids
                foreach (var commandId in dataBaseCommandCollection.GetCommandIds("setupSchema." + dataBaseSchema.SchemaId.ToLower() + "([.].*)?.version.[0-9]+"))
                    if (int.TryParse(commandId[(commandId.LastIndexOf('.') + 1)..], out var nextSchemaVersion))
                    {
                        // The version is the text after the last dot. For schema "Core", the ids
                        // "setupSchema.core.version.3" and "setupSchema.core.tables.version.5"
                        // give versions 3 and 5, so the required version becomes 5.
                        requiredSchemaVersions[dataBaseSchema.SchemaId] = Math.Max(requiredSchemaVersions[dataBaseSchema.SchemaId], nextSchemaVersion);

                        // The nested dictionary and list are created on first use for each schema
                        // and version.
                        if (!registeredSchemaCommandIds.TryGetValue(dataBaseSchema.SchemaId, out var commandIdDictionary))
                        {
                            commandIdDictionary = [];
                            registeredSchemaCommandIds.Add(dataBaseSchema.SchemaId, commandIdDictionary);
                        }

                        if (!commandIdDictionary.TryGetValue(nextSchemaVersion, out var commandIds))
                        {
                            commandIds = [];
                            commandIdDictionary.Add(nextSchemaVersion, commandIds);
                        }

                        // Several command ids may share one version; upgradeSchemaVersion sorts
                        // them before running them.
                        commandIds.Add(commandId);
                    }

                // Get version and all backward-compatible versions from registered schema converters
                if (registeredSchemaConverters.TryGetValue(dataBaseSchema.SchemaId, out var schemaConverters))
                    requiredSchemaVersions[dataBaseSchema.SchemaId] = Math.Max(requiredSchemaVersions[dataBaseSchema.SchemaId], schemaConverters.Select(sc => sc.TargetSchemaVersion).Max());
            }
        }

        protected override void Startup()
        {
            base.Startup();

            // Get storage properties for actual storage instance
            try
            {
                using DataSet serverCountersDs = dataBaseCommandExecution.QueryCommand("core.getServerCounters", null);
                // Takes "_engine_edition" from the first row of the first table, or -1 if there is
                // no table, no row or no column. The cast needs the column to hold an int.
                var engineEditionId = serverCountersDs.Tables.Count > 0 && serverCountersDs.Tables[0].Rows.Count > 0 &&
                                      serverCountersDs.Tables[0].Rows[0].ItemArray.Length > 0
                    ? (int)serverCountersDs.Tables[0].Rows[0]["_engine_edition"]
                    : -1;
                // Takes "_cpu_count" the same way from the second table; for example, a result
                // with only one table gives -1.
                var cpuCount = serverCountersDs.Tables.Count > 1 && serverCountersDs.Tables[1].Rows.Count > 0 &&
                               serverCountersDs.Tables[1].Rows[0].ItemArray.Length > 0
                    ? (int)serverCountersDs.Tables[1].Rows[0]["_cpu_count"]
                    : -1;
                // An edition id not listed below leaves storageProperties untouched.
                switch (engineEditionId)
                {
                    case -1: // counters not available
                    case 2: // standard edition
                    case 3: // enterprise edition
                    case 5: // SQL Azure
                        // Only exactly one CPU counts as limited; an unknown count (-1) does not.
                        storageProperties.HasLimitedProcessingResources = cpuCount == 1;
                        storageProperties.HasLimitedMemoryResources = false;
                        storageProperties.HasPersistenceSupport = true;
                        break;
                    case 1: // personal edition
                    case 4: // express edition
                        storageProperties.HasLimitedProcessingResources = true;
                        storageProperties.HasLimitedMemoryResources = true;
                        storageProperties.HasPersistenceSupport = true;
                        break;
                }
            }
            catch
            {
                // not connected
                storageProperties.HasLimitedProcessingResources = false;
                // Any exception from the query lands here, and the storage is treated as unlimited
                // but persistent.
                storageProperties.HasLimitedMemoryResources = false;
                storageProperties.HasPersistenceSupport = true;
            }

            // Validate connection and load database setup version
            foreach (var schemaId in currentSchemaVersions.Keys.ToArray())
                currentSchemaVersions[schemaId] = getSchemaVersion(schemaId);

            // Startup stops if any stored version is above the required one, for example stored 7
            // with required 5.
            if (currentSchemaVersions.Any(currentVersion => requiredSchemaVersions.TryGetValue(currentVersion.Key, out var requiredVersion) && requiredVersion < currentVersion.Value))
                throw new Exception("This database was used by a newer version of this product! Terminating this storage service to prevent damage on the database and avoid mystic errors ...");

            // A missing configured database is created. The new-database flag is set and
            // dependants are notified before reconnecting.
            if (!dataBaseCommandExecution.IsConfiguredDataBaseAvailable)
            {
                // Auto create data base
                systemHealthClient.SetComponentHealthMessage(HealthSeverities.Error, 10213.ToLanguageString());

                try
                {
                    createNewDataBase();

                    // reconnect to database
                    dataBaseCommandExecution.IsNewCreatedDataBase = true;
                    systemControl.NotifyDatabaseChanged();

                    // A failed reconnect does not throw; it starts a program shutdown and returns,
                    // so no schema upgrade runs.
                    if (!dataBaseCommandExecution.Reconnect())
                    {
                        LogWarning("Reconnect to new database failed. Restarting storage service and retry ...");
                        systemHealthClient.SetComponentHealthMessage(HealthSeverities.Error, 10214.ToLanguageString());
                        LogDiagnostic("DB-Reconnect failed!");
                        program.InitiateShutdown();
                        return;
                    }
                }
                catch (Exception exc)
                {
                    LogError($"Create or reconnect to new database failed: {exc}");
                    systemHealthClient.SetComponentHealthMessage(HealthSeverities.Error, 10215.ToLanguageString(exc.Message));
                    // The original exception is rethrown after logging, so Startup fails with it.
                    throw;
                }
            }

            // Upgrade data base schema
            var dataBaseSchemas = registeredSchemas.Values.ToList();
            dataBaseSchemas.Sort((s1, s2) => s1.Priority.CompareTo(s2.Priority));

            // When this setting has a value, every executed schema command is also appended to one
            // batch script, which is written to that file after all upgrades.
            var dbSetupSchemaFileName = ((IConfigurationHandler)applicationConfiguration).GetValue("storages.mssql.dbSetupSchemaFileName", (string)null);

            var dbSetupSchemaBatch = new StringBuilder();

            // Total steps are the sum of required minus stored versions per schema; for example,
            // required 5 with stored 2 gives 3 steps. A repeated version runs one extra step that
            // this sum does not include.
            dataBaseSchemaUpdateProgress.TotalSchemaStepCount = dataBaseSchemas.Select(schema => requiredSchemaVersions[schema.SchemaId] - currentSchemaVersions[schema.SchemaId]).Sum();
            dataBaseSchemaUpdateProgress.SchemaProcessingStep = 1;

            foreach (var schemaId in dataBaseSchemas.Select(s => s.SchemaId))
            {
                // A schema without converters leaves schemaConverters null, which the ?. calls
                // below allow for.
                registeredSchemaConverters.TryGetValue(schemaId, out var schemaConverters);

                // A repeated version reenters the block and the loop starts at the current
                // version, so the repeated version's step runs again.
                if (currentSchemaVersions[schemaId] < requiredSchemaVersions[schemaId] || registeredSchemas[schemaId].RepeatedSchemaVersions.Contains(currentSchemaVersions[schemaId]))
                {
                    LogInfo($"Upgrading database for schema {schemaId} from version {currentSchemaVersions[schemaId]} to {requiredSchemaVersions[schemaId]} ...");

                    // With stored 2 and required 5, the loop runs versions 3, 4 and 5. If 2 is a
                    // repeated version, it runs 2, 3, 4 and 5.
                    for (var version = registeredSchemas[schemaId].RepeatedSchemaVersions.Contains(currentSchemaVersions[schemaId]) ? currentSchemaVersions[schemaId] : currentSchemaVersions[schemaId] + 1; version <= requiredSchemaVersions[schemaId]; version++)
                    {
                        systemHealthClient.SetComponentHealthMessage(HealthSeverities.Warning, 10219.ToLanguageString(dataBaseSchemaUpdateProgress.SchemaProcessingStep, dataBaseSchemaUpdateProgress.TotalSchemaStepCount));

                        // Only the first converter whose target equals this version is used. Its
                        // prepare hook runs before that version's scripts, and its finalize hook
                        // runs after them.
                        schemaConverters?.FirstOrDefault(sc => sc.TargetSchemaVersion == version)?.PrepareSchema?.Invoke(ServiceManager, dataBaseCommandExecution);

                        // The lambda captures the loop variable version, and it is only invoked
                        // during this call, so the recorded text carries the current version.
                        // Without a script file, null is passed and nothing is recorded.
                        upgradeSchemaVersion(schemaId, version, !string.IsNullOrEmpty(dbSetupSchemaFileName)
                            ? commandText => dbSetupSchemaBatch.AppendLine(dataBaseCommandExecution.GetSchemaVersionCommandText(schemaId, version, commandText))
                            : null);

                        schemaConverters?.FirstOrDefault(sc => sc.TargetSchemaVersion == version)?.FinalizeSchema?.Invoke(ServiceManager, dataBaseCommandExecution);

                        dataBaseSchemaUpdateProgress.SchemaProcessingStep++;
                    }

                    LogInfo($"Upgrade for database schema {schemaId} finished.");
                }
            }

            // A failed write is only logged as a warning; upgrades already applied to the database
            // stay.
            if (!string.IsNullOrEmpty(dbSetupSchemaFileName))
                try
                {
                    fileSystem.WriteAllText(dbSetupSchemaFileName, dbSetupSchemaBatch.ToString());
                }
                catch (Exception exc)
                {
                    LogWarning("Failed to save db setup schema script to file " + dbSetupSchemaFileName + ": " + exc.Message);
                }

            // Update schema hash
            setSchemaVersion("#", GetSchemaHashCode(), null);
        }

        private void createNewDataBase()
        {
            // The database name comes from the command execution service and is passed as
            // @DataBaseName.
            dataBaseCommandExecution.ExecuteCommand("core.createDataBase", new Dictionary<string, object>
            {
                { "@DataBaseName", dataBaseCommandExecution.DataBaseName }
            });
        }

        private int getSchemaVersion(string schemaId)
        {
            // Reads the first column of the first row of the first table; when the query returns
            // no row, the version is 0.
            return Convert.ToInt32(dataBaseCommandExecution.QueryCommand("core.getSchemaVersion", new Dictionary<string, object>
            {
                { "@SchemaId", schemaId }
            }).Tables[0].Rows.Cast<DataRow>().FirstOrDefault()?.ItemArray[0] ?? 0);
        }

        private void setSchemaVersion(string schemaId, int version, Action<string> recordCommand)
        {
            // When recording, the text is prefixed with DECLARE statements for @SchemaId and
            // @Version so the script can run on its own. Quotes in the id are doubled, so O'x
            // becomes N'O''x'.
            dataBaseCommandExecution.ExecuteSchemaCommand("core.setSchemaVersion", new Dictionary<string, object>
            {
                { "@SchemaId", schemaId },
                { "@Version", version }
            }, recordCommand != null
                ? commandText => recordCommand("DECLARE @SchemaId [nvarchar](40) = N'" + schemaId?.Replace("'", "''") + "';" + Environment.NewLine +
                                               $"DECLARE @Version [int] = {version};{Environment.NewLine}" + commandText)
                : null);
        }

        private void upgradeSchemaVersion(string schemaId, int version, Action<string> recordCommand)
        {
            // A version without setup commands, such as one raised only by a converter, just logs
            // a debug message and is not stored in the database.
            if (registeredSchemaCommandIds.TryGetValue(schemaId, out var commandIdDictionary) && commandIdDictionary.TryGetValue(version, out var commandIds))
            {
                // Sorting ignoring case fixes the order of commands that share a version;
                // "setupSchema.core.a.version.3" runs before "setupSchema.core.b.version.3".
                commandIds.Sort(StringComparer.OrdinalIgnoreCase);

                foreach (var commandId in commandIds)
                    dataBaseCommandExecution.ExecuteSchemaCommand(commandId, null, recordCommand);

                // The version is stored only after all of its commands have run; an exception in a
                // command leaves the previous version stored.
                setSchemaVersion(schemaId, version, recordCommand);

                LogDebug($"Version {version} for schema {schemaId} finished.");
            }
            else
                LogDebug($"No schema setup script found for version {version} for schema {schemaId}!");
        }
    }
}
