/*
 * Runs a single storage-side cleanup of resource data, bracketed by start and end log lines. Its
 * schedule comes from configuration like the other maintenance tasks. Which data counts as unused
 * is decided entirely by the scan storage.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.core.services.maintenance
{
    /// <summary>
    /// Removes resource data that belongs to no finished scan (failed or unfinished writes).
    /// </summary>
    public sealed class ResourceMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private IResourceScanStorage resourceScanStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveUnreferencedData;
        /// <summary>
        /// Clamped into 0..23; the default hour of 2 is the same as for the analysis task.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.resources.localTimeExecutionHour", 2) ?? 2));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.resources.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            LogInfo("Removing unused resource data ...");
            // When this throws, the second log line is skipped and the exception leaves Execute.
            resourceScanStorage.RemoveUnusedResourceData();
            LogInfo("Unused resource data removed");
        }
    }
}
