/*
 * Runs commands against SQL Server by filling in the server-specific steps of the shared execution
 * base class. Connection setup turns a validated configuration into a connection string; with
 * integrated security it also records the account as DataBaseCredential, which the connection info
 * text later reads. Command text is split into batches at GO lines and cached, and the base class
 * runs each batch. Server errors are sorted into retry, longer timeout, reconnect or throw. Info
 * messages from each connection are routed by prefix to logging or to the schema update status.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.system;
using welvanix.core.framework.data.database;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services.database;
using welvanix.core.storages.mssql.data;
using welvanix.core.storages.mssql.extensions;

namespace welvanix.core.storages.mssql.services;

public sealed class MsSqlDataBaseCommandExecutionService : DataBaseCommandExecutionService<SqlConnection, SqlConnectionStringBuilder, SqlCommand, SqlDataAdapter, MsSqlDataBaseConfigurationData> {
    /// <summary>
    /// Batch lists keyed by the full original command text, so a text is split once and later calls
    /// reuse the same list.
    /// </summary>
    readonly ConcurrentDictionary<string, List<string>> commandBatches = new();

    [InjectedService(RunLevel.Startup)]
    IEnvironment environment;

    [InjectedService(RunLevel.Startup)]
    IApplicationInfo applicationInfo;

    [InjectedService(RunLevel.Startup)]
    ICertificates certificates;

    [InjectedService(RunLevel.Startup)]
    IObjectSerializer objectSerializer;

    [InjectedService(RunLevel.Startup)]
    IDataBaseSchemaUpdateProgress dataBaseSchemaUpdateProgress;

    [InjectedService(RunLevel.Startup)]
    ILanguageStrings languageStrings;

    public override string GetSchemaVersionCommandText(string schemaId, int newSchemaVersion, string commandText) {
        return new StringBuilder()
            .AppendLine("-- ###################################################################################################")
            .AppendLine("-- ##")
            .AppendLine($"-- ## Setup schema [{schemaId}] version {newSchemaVersion}")
            .AppendLine("-- ##")
            .AppendLine("-- ###################################################################################################")
            .AppendLine()
            .AppendLine("DECLARE @__version [int] = 0;")
            .AppendLine()
            .AppendLine($"IF OBJECT_ID (N'core._schemas', N'U') IS NOT NULL EXEC sp_executesql N'SELECT @__version = COALESCE([_version], 0) FROM [core].[_schemas] WHERE [_schema_id] = ''{schemaId?.Replace("'", "''''")}''', N'@__version [int] OUTPUT', @__version OUTPUT;")
            .AppendLine()
            .AppendLine($"IF {newSchemaVersion} > @__version BEGIN")
            .AppendLine()
            .AppendLine($"    EXECUTE sp_executesql N'{Environment.NewLine}{string.Join(Environment.NewLine, (((commandText.Contains("@ApplicationConfiguration") ? $"-- set app config{Environment.NewLine}DECLARE @ApplicationConfiguration [nvarchar](max) = N'{applicationConfiguration.ConvertConfigurationToJson().Replace("'", "''")}';{Environment.NewLine}{Environment.NewLine}" : string.Empty) + commandText).Trim().Replace("\r", string.Empty).Split('\n').Select(line => $"        {line.Replace("'", "''")}")))}'")
            .AppendLine()
            .AppendLine("END")
            .AppendLine()
            .AppendLine("GO")
            .ToString();
    }

    protected override void ValidateDataBaseConfiguration(MsSqlDataBaseConfigurationData dataBaseConfiguration) {
        if (string.IsNullOrEmpty(dataBaseConfiguration.DataBaseSource)) {
            throw new Exception("No database server/instance specified");
        }

        if (string.IsNullOrEmpty(dataBaseConfiguration.DataBaseName)) {
            throw new Exception("No database name specified");
        }
    }

    /// <summary>
    /// Each connection made here sends its server info messages to handleMessage.
    /// </summary>
    protected override SqlConnection CreateConnection(string connectionString) {
        SqlConnection connection = new(connectionString);
        connection.InfoMessage += handleMessage;

        return connection;
    }

    protected override void ApplyDataBaseConfiguration(ref SqlConnectionStringBuilder connectionStringBuilder, MsSqlDataBaseConfigurationData dataBaseConfiguration) {
        // SetDataBaseName runs first, so its retry and pooling settings also apply to this
        // builder.
        SetDataBaseName(ref connectionStringBuilder, dataBaseConfiguration.DataBaseName);

        LogInfo($"Using MS-SQL database {dataBaseConfiguration.DataBaseName} @ {dataBaseConfiguration.DataBaseSource}.");

        connectionStringBuilder.ApplicationName = applicationInfo.ProductName;
        connectionStringBuilder.DataSource = dataBaseConfiguration.DataBaseSource;
        connectionStringBuilder.IntegratedSecurity = dataBaseConfiguration.IntegratedSecurity;

        if (!connectionStringBuilder.IntegratedSecurity) {
            connectionStringBuilder.UserID = dataBaseConfiguration.UserName;
            connectionStringBuilder.Password = dataBaseConfiguration.Password.GetPassword(certificates);
        } else {
            string[] userInfos = (dataBaseConfiguration.UserName ?? string.Empty).Replace('\\', '/').Split('/');

            // The configured password is stored as given, without going through GetPassword.
            DataBaseCredential = new LoginCredentialData {
                AccountReferenceType = AccountReferenceTypes.NameType,
                AccountReferenceId = (userInfos.Length == 1 && !string.IsNullOrEmpty(userInfos[0])) ? userInfos[0] : (userInfos.Length == 2) ? userInfos[1] : environment.UserName,
                AccountReferenceClaim = (userInfos.Length == 2) ? userInfos[0] : ((userInfos.Length == 1 && !string.IsNullOrEmpty(userInfos[0])) ? null : environment.UserDomainName),
                Password = dataBaseConfiguration.Password
            };
        }
    }

    protected override string GetDataBaseName(SqlConnectionStringBuilder connectionStringBuilder) {
        return connectionStringBuilder.InitialCatalog;
    }

    protected override void SetDataBaseName(ref SqlConnectionStringBuilder connectionStringBuilder, string dataBaseName) {
        connectionStringBuilder.ConnectRetryCount = 2; // by default 1 retry in case of failure; this can cause a delay
        connectionStringBuilder.Pooling = false; // do use no connection pool
        connectionStringBuilder.InitialCatalog = dataBaseName;
    }

    protected override void SetDefaultDataBaseName(ref SqlConnectionStringBuilder connectionStringBuilder) {
        connectionStringBuilder.Pooling = false; // do use no connection pool
        connectionStringBuilder.InitialCatalog = "master"; // default database name of all MS-SQL servers
    }

    protected override IBaseConfiguration<MsSqlDataBaseConfigurationData> GetDataBaseConfigurationService(IRpc rpc) {
        return rpc.GetFeatureReference<IBaseConfiguration<MsSqlDataBaseConfigurationData>>(MsSqlDataBaseConfigurationService.ServiceName);
    }

    /// <summary>
    /// An error counts as critical when it is number 4060 and a missing database is not allowed, or
    /// when its severity is 17 or higher. The check walks down the InnerException chain. Any
    /// non-SqlException, including the null at the end of the chain, yields false. For example, a
    /// severity 16 error wrapping a severity 20 error is critical.
    /// </summary>
    protected override bool IsCriticalException(Exception exception, bool allowMissingDatabase) {
        return exception is SqlException sqlException
            ? (((sqlException.Number == 4060) && !allowMissingDatabase) || (sqlException.Class >= 17) || IsCriticalException(sqlException.InnerException, allowMissingDatabase))
            : false;
    }

    /// <summary>
    /// Deadlock (1205): retry; timeout (-2): retry with a doubled timeout; lost connection (network
    /// errors, severity 20 and above): retry on a new connection; anything else: log and throw.
    /// </summary>
    protected override ErrorResult HandleError(Exception exception) {
        // Exceptions of any other type skip these checks and are logged and thrown. The checks run
        // in order, so a deadlock is retried on the same connection whatever its severity.
        if (exception is SqlException sqlException) {
            if (sqlException.Number == 1205) {
                return ErrorResult.Retry;
            }

            if (sqlException.Number == -2) {
                return ErrorResult.IncreaseTimeout | ErrorResult.Retry;
            }

            if (sqlException.Class >= 20 || new[] { -1, 2, 53, 64, 121, 233, 10053, 10054, 10060 }.Contains(sqlException.Number)) {
                return ErrorResult.CloseConnection | ErrorResult.Retry;
            }
        }

        return ErrorResult.Log | ErrorResult.Throw;
    }

    /// <summary>
    /// Reads two result sets. In the first, each row gives a size by type: 0 for data and 1 for
    /// log. Other types are ignored, and a later row of the same type overrides an earlier one. The
    /// first cell of the second set is the free disk space percentage. Any failure, such as a
    /// missing table or a column of an unexpected type, reports all three values as 0.
    /// </summary>
    protected override void UpdateDatabaseCounters(out long databaseDataBytes, out long databaseLogBytes, out double databaseFreeDiskSpacePercentage) {
        try {
            using DataSet dataSet = QueryCommand("core.getDatabaseCounters", null);

            databaseDataBytes = 0;
            databaseLogBytes = 0;

            foreach (DataRow dataRow in dataSet.Tables[0].Rows) {
                switch ((byte)dataRow["type"]) {
                    case 0:
                        databaseDataBytes = (long)dataRow["total_size"];
                        break;

                    case 1:
                        databaseLogBytes = (long)dataRow["total_size"];
                        break;
                }
            }

            databaseFreeDiskSpacePercentage = Convert.ToDouble(dataSet.Tables[1].Rows[0][0]);
        } catch {
            databaseDataBytes = 0;
            databaseLogBytes = 0;
            databaseFreeDiskSpacePercentage = 0;
        }
    }

    /// <summary>
    /// With integrated security this reads DataBaseCredential, which ApplyDataBaseConfiguration
    /// sets only on its integrated branch, so that method must have run first.
    /// </summary>
    protected override string GetConnectionInfo(string connectionString) {
        SqlConnectionStringBuilder sqlConnectionStringBuilder = new(connectionString);

        return sqlConnectionStringBuilder.IntegratedSecurity
            ? $"{sqlConnectionStringBuilder.InitialCatalog} @ {sqlConnectionStringBuilder.DataSource} ({DataBaseCredential.AccountReferenceClaim}\\{DataBaseCredential.AccountReferenceId})"
            : $"{sqlConnectionStringBuilder.InitialCatalog} @ {sqlConnectionStringBuilder.DataSource} (SQL\\{sqlConnectionStringBuilder.UserID})";
    }

    /// <summary>
    /// Returns false only when the single result row names an inserted instance other than ours.
    /// Any failure is swallowed and leaves the result true. A result of any other shape is read as
    /// the core schema not existing yet, and also leaves it true.
    /// </summary>
    protected override bool UpdateServiceInstanceId(Guid serviceInstanceId, long maxTimeDifferenceSeconds, DateTime now, string productRelease, string productStage, string productVersion, DateTime productBuildTime) {
        bool writable = true;

        try {
            // @Time is the number of whole seconds from a fixed UTC epoch to now, rounded by
            // Convert.ToInt64.
            DataSet dataSet = QueryCommand(
                commandId: "core.setServiceInstanceId",
                parameters: new Dictionary<string, object> {
                                { "@MaxTimeDifference", maxTimeDifferenceSeconds },
                                { "@Time", Convert.ToInt64(now.Subtract(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds) },
                                { "@InstanceId", serviceInstanceId },
                                { "@ProductRelease", productRelease},
                                { "@ProductStage", productStage},
                                { "@ProductVersion", productVersion},
                                { "@ProductBuildTime", productBuildTime.ToSqlDateTime()},
                });

            try {
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1) {
                    object value = dataSet.Tables[0].Rows[0]["_deleted_instance_id"];
                    // A DBNull id reads as Guid.Empty, which counts as no instance.
                    Guid deletedInstanceId = (value is DBNull) ? Guid.Empty : (Guid)value;
                    value = dataSet.Tables[0].Rows[0]["_inserted_instance_id"];
                    Guid insertedInstanceId = (value is DBNull) ? Guid.Empty : (Guid)value;

                    if (insertedInstanceId.Equals(serviceInstanceId)) {
                        // A different, non-empty deleted id means this instance replaced another
                        // one.
                        if (!deletedInstanceId.Equals(serviceInstanceId) && !deletedInstanceId.Equals(Guid.Empty)) {
                            LogInfo("The previous service instance using the database was inactive for more than 30 seconds.");
                        }
                    } else {
                        writable = false;
                    }
                } else {
                    LogInfo("Schema 'core' not created yet. Service instance will be updated later.");
                }
            } finally {
                dataSet?.Dispose();
            }
        } catch {
        }

        return writable;
    }

    /// <summary>
    /// Errors are swallowed, so callers never see a failure from this call.
    /// </summary>
    protected override void DeleteServiceInstanceId(Guid serviceInstanceId) {
        try {
            ExecuteCommand(
                commandId: "core.deleteServiceInstanceId",
                parameters: new Dictionary<string, object> {
                                { "@InstanceId", serviceInstanceId },
                });
        } catch {
        }
    }

    // according to https://stackoverflow.com/questions/55432543/microsoft-sql-server-command-split-by-go-splitting-multiple-commands-into-singl
    // 'GO' statements are not SQL-commands but batch separators
    protected override void ExecuteCommand(IDbCommand command, Action<string> recordCommand, bool repeatOnSuccessResult) {
        // ensure cache never gets to big
        commandBatches.ClearOversizedCache(1000);

        // Each line that equals GO after trimming, in any letter case, ends the current batch and
        // is dropped, and empty batches are skipped. For example, the lines A, GO, GO, B give two
        // batches, A and B, each ending in a newline.
        if (!commandBatches.TryGetValue(command.CommandText, out List<string> batches)) {
            batches = [];

            string[] lines = command.CommandText.Replace("\r", string.Empty).Split('\n').ToArray();
            StringBuilder currentBatch = new();

            foreach (string line in lines) {
                if (!line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase)) {
                    currentBatch.AppendLine(line);
                } else {
                    if (currentBatch.Length > 0) {
                        batches.Add(currentBatch.ToString());
                        currentBatch.Length = 0;
                    }
                }
            }

            if (currentBatch.Length > 0) {
                batches.Add(currentBatch.ToString());
            }

            // Concurrent calls with the same text may each split it; the last write stores an
            // equal list.
            commandBatches[command.CommandText] = batches;
        }

        foreach (string batch in batches) {
            // The command's text is overwritten for each batch, so afterwards it holds the last
            // batch, not the original; each batch is a separate base execution.
            command.CommandText = batch;

            base.ExecuteCommand(command, recordCommand, repeatOnSuccessResult);
        }
    }

    // https://docs.microsoft.com/en-us/dotnet/api/system.data.sqlclient.sqlinfomessageeventhandler?view=netframework-4.6
    void handleMessage(object sender, SqlInfoMessageEventArgs e) {
        // A warning block is logged only if at least one entry has a positive class and number;
        // the block then lists every entry, including ones that would not qualify on their own.
        if ((e.Errors?.Count ?? 0) > 0) {
            if (e.Errors.Cast<SqlError>().Any(err => err.Class > 0 && err.Number > 0)) {
                StringBuilder sb = new();

                sb.AppendLine($"{e.Errors.Count} warning(s) reported from server {e.Errors[0].Server}:");
                sb.AppendLine("----------------------------------------------------------------------");

                int warnIndex = 1;

                foreach (SqlError warning in e.Errors) {
                    sb.AppendLine($"  Warning {warnIndex++}/{e.Errors.Count}:");
                    sb.AppendLine($"    - Message:    {warning.Message}");
                    sb.AppendLine($"    - LineNumber: {warning.LineNumber}");
                    sb.AppendLine($"    - Procedure:  {warning.Procedure}");
                    sb.AppendLine($"    - Class:      {warning.Class}");
                    sb.AppendLine($"    - Number:     {warning.Number}");
                    sb.AppendLine("----------------------------------------------------------------------");
                }

                LogWarning(sb.ToString());
            }
        }

        // Display PRINT and RAISEERROR commands
        foreach (Tuple<string, Action<string>> messageInfo in new Tuple<string, Action<string>>[] {
            new("LOG-ERROR:", LogError),
            new("LOG-WARNING:", LogWarning),
            new("LOG-INFO:", LogInfo),
            new("LOG-DEBUG:", LogDebug),
            new("STATUS:", updateStatus),
        }) {
            // The first matching prefix wins; it is cut off and the rest is trimmed, so PRINT
            // 'LOG-INFO:  done' logs done at info level.
            if (e.Message.StartsWith(messageInfo.Item1, StringComparison.OrdinalIgnoreCase)) {
                messageInfo.Item2(e.Message[messageInfo.Item1.Length..].Trim());
                break;
            }
        }
    }

    /// <summary>
    /// Only messages starting with { are read, as serialized LanguageStringData, and one with no id
    /// and no strings is ignored. The text is combined with the current schema step and the total
    /// step count, logged in the invariant culture, and set as the Setup health message. Any
    /// failure, such as invalid JSON, drops the message silently.
    /// </summary>
    void updateStatus(string message) {
        if (message.StartsWith("{", StringComparison.OrdinalIgnoreCase)) {
            try {
                LanguageStringData data = objectSerializer.Deserialize<LanguageStringData>(message);

                if (data is not null && (data.Id != 0 || data.Strings?.Count > 0)) {
                    LanguageStringData languageString = 10220.ToLanguageString(
                        dataBaseSchemaUpdateProgress.SchemaProcessingStep, dataBaseSchemaUpdateProgress.TotalSchemaStepCount, data);

                    LogInfo($"SQL-STATUS: {languageStrings.GetLanguageString(languageString, CultureInfo.InvariantCulture)}");

                    systemHealthClient.SetComponentHealthMessage(HealthStates.Setup, languageString);
                }
            } catch {
            }
        }
    }
}
