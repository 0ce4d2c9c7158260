/*
 * Runs the stored procedure core.rebuildIndexes as a maintenance task. The application
 * configuration supplies the local hour it runs at each day and whether it also runs on startup.
 */
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.services.maintenance;

namespace welvanix.core.storages.mssql.services;

public sealed class MsSqlDataBaseMaintenanceTaskService : MaintenanceTaskService {
    [InjectedService(RunLevel.Activate)]
    IDataBaseCommandExecution dataBaseCommandExecution;

    /// <summary>
    /// The hour setting is clamped to 0..23, so 30 becomes 23 and -1 becomes 0; the default is 1.
    /// </summary>
    public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveUnreferencedData;

    /// <summary>
    /// Without an application configuration, the ?? yields 0, so the task runs at hour 0 rather
    /// than at the configured default of 1.
    /// </summary>
    protected override int LocalExecutionHour => Math.Min(
        23, Math.Max(0, applicationConfiguration
            ?.GetValue<int>("maintenance.storage.database.localTimeExecutionHour", 1) ?? default));

    /// <summary>
    /// Without an application configuration, the task never runs on startup.
    /// </summary>
    protected override bool ExecuteOnStartup =>
        applicationConfiguration?.GetValue<bool>("maintenance.storage.database.executeOnStartup", false) ?? false;

    protected override void Execute() {
        LogInfo("Starting database maintenance (rebuild/reorganize indexes) ...");

        dataBaseCommandExecution.ExecuteCommand("core.rebuildIndexes", null);

        LogInfo("Database maintenance finished!");
    }
}
