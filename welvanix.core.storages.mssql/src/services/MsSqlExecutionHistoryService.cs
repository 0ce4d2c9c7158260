/*
 * Writes one history row through the stored procedure core.addExecutionHistoryEntry when the
 * service activates and another when it deactivates. Each row carries the DNS host name, process
 * id, event name and the release, stage, version and build time of the executing assembly.
 */
using System;
using System.Collections.Generic;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.storages.mssql.extensions;

namespace welvanix.core.storages.mssql.services;

/// <summary>
/// Records a Startup and a Shutdown entry so process runs can be traced in the database.
/// </summary>
public sealed class MsSqlExecutionHistoryService : MsSqlCoreBaseStorageService {
    [InjectedService(RunLevel.Activate)]
    IEnvironment environment;

    [InjectedService(RunLevel.Activate)]
    IBuildInformation buildInformation;

    protected override string[] ServiceNames => [];

    protected override void Activate() {
        base.Activate();

        // Written after base activation so the command service is available, and before base
        // deactivation for the same reason.
        writeExecutionHistoryEntry("Startup");
    }

    protected override void Deactivate() {
        writeExecutionHistoryEntry("Shutdown");

        base.Deactivate();
    }

    /// <summary>
    /// There is no try/catch here, so a failing command propagates out of Activate or Deactivate.
    /// In Deactivate, that failure stops base.Deactivate from running.
    /// </summary>
    void writeExecutionHistoryEntry(string eventValue) {
        // The current UTC time is read twice, so the gap between @MinimumEventTime and @EventTime
        // is 366 days plus the small time between the two reads.
        dataBaseCommandExecution.ExecuteCommand(
            commandId: "core.addExecutionHistoryEntry",
            parameters: new Dictionary<string, object> {
                            { "@MinimumEventTime", currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromDays(366)).ToSqlDateTime() },
                            { "@EventTime", currentTime.GetCurrentUtcTime().ToSqlDateTime() },
                            { "@Host", environment.DnsHostName },
                            { "@Pid", environment.ProcessId },
                            { "@Event", eventValue },
                            { "@ProductRelease", buildInformation.GetExecutingAssemblyProductRelease() },
                            { "@ProductStage", buildInformation.GetExecutingAssemblyProductStage() },
                            { "@ProductVersion", buildInformation.GetExecutingAssemblyProductVersion() },
                            { "@ProductBuildTime", buildInformation.GetExecutingAssemblyBuildTime().ToSqlDateTime() },
            });
    }
}
