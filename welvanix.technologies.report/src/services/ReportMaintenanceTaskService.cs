/*
 * Deletes stored reports older than a configured number of days as a maintenance task. Execute
 * picks the outdated reports and hands them to ExecuteMaintenanceTasks together with the message
 * builders and a per-report delete action. The run hour and whether to run on startup come from
 * configuration.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.report.interfaces;

namespace welvanix.technologies.report.services
{
    /// <summary>
    /// Deletes stored reports older than "maintenance.storage.reports.maxAgeDays" (30 by default).
    /// </summary>
    public sealed class ReportMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private IReportStorage reportStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveOutdatedData;
        /// <summary>
        /// Clamped to 0-23: a configured 25 becomes 23, -1 becomes 0, and a missing configuration
        /// gives 0.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.reports.localTimeExecutionHour", 0) ?? 0));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.reports.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            // The cut-off is in UTC. With the default 30 days, a report counts as outdated when
            // its CreationTime lies more than 30 days before the current UTC time.
            var oldestAllowedTime = currentTime.GetCurrentUtcTime().Subtract(TimeSpan.FromDays(applicationConfiguration.GetValue("maintenance.storage.reports.maxAgeDays", 30)));
            // The outdated list is built in full before any deletion; each report is deleted by
            // its id, and the failure message names that id.
            ExecuteMaintenanceTasks(reportStorage.GetAllReportInformationData().Where(report => report.CreationTime < oldestAllowedTime).ToArray(), "maintenance.storage.reports",
                (count) => $"Deleting {count} report(s) ...",
                (report, exception) => $"Failed to delete report ({report.Id}): {exception}",
                (count) => $"{count} report(s) deleted",
                (report) => reportStorage.DeleteReport(report.Id));
        }
    }
}
