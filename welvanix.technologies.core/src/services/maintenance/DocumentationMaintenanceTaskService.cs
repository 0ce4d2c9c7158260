/*
 * Deletes the stored modify results of modifications that started before a cutoff of "now minus
 * maxAgeDays". It reads the age from configuration and takes the current UTC time. It selects the
 * old modifications from modification storage and passes them to ExecuteMaintenanceTasks, which
 * calls the documentation write storage once per modification. The modification records themselves
 * are not deleted here.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.technologies.core.services.maintenance
{
    /// <summary>
    /// Deletes the stored modify results of modifications started longer ago than the configured
    /// age (365 days by default).
    /// </summary>
    public sealed class DocumentationMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private IModificationStorage modificationStorage;
        [InjectedService(RunLevel.Activate)]
        private IDocumentationWriteStorage documentationWriteStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveOutdatedData;
        /// <summary>
        /// Clamped into 0..23; the default hour is 4 when the value or the configuration is absent.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.documentation.localTimeExecutionHour", 4) ?? 4));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.documentation.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            // Read on each run, so a changed setting applies at the next execution.
            var maxAgeDays = applicationConfiguration.GetValue<int>("maintenance.storage.documentation.maxAgeDays", 365);
            // With the default of 365, a modification started 400 days ago falls before the cutoff
            // and is deleted, and one started 300 days ago is kept.
            var oldestAllowedTime = currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromDays(maxAgeDays));
            // A StartTime equal to DateTime.MinValue is excluded, so records without a start time
            // never count as old.
            var modifications = modificationStorage.GetAllModificationInformation()
                .Where(modification => modification.StartTime > DateTime.MinValue && modification.StartTime < oldestAllowedTime).ToArray();
            ExecuteMaintenanceTasks(modifications, "maintenance.storage.documentation",
                count => $"Deleting the documentation of {count} modification(s) ...",
                (modification, exception) => $"Failed to delete the documentation of modification ({modification.ModificationId}): {exception}",
                count => $"Documentation of {count} modification(s) deleted",
                modification => documentationWriteStorage.DeleteModificationModifyResults(modification.ModificationId));
        }
    }
}
