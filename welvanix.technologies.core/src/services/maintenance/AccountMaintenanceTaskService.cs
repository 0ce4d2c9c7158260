using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.core.services.maintenance
{
    /// <summary>
    /// Deletes account read times that no scan can refer to any more: those before the latest read
    /// time at or before the oldest scan (which stays, as scans look up the nearest earlier one).
    /// </summary>
    public sealed class AccountMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Activate)]
        private IAccountStorage accountStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveUnreferencedData;
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.accounts.localTimeExecutionHour", 3) ?? 3));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.accounts.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            var oldestScanTime = resourceStorage.GetOldestNewestScanTimes()?.OldestScanTime ?? DateTime.MinValue;
            // The well-known accounts live at read time zero and always stay.
            var readTimes = accountStorage.GetReadTimes().Where(readTime => readTime > DateTime.MinValue).ToArray();
            if (oldestScanTime == DateTime.MinValue || !readTimes.Any(readTime => readTime <= oldestScanTime))
            {
                return;
            }
            var keptReadTime = readTimes.Where(readTime => readTime <= oldestScanTime).Max();
            ExecuteMaintenanceTasks(new[] { readTimes.Where(readTime => readTime < keptReadTime).ToArray() }.Where(times => times.Length > 0).ToArray(), "maintenance.storage.accounts",
                count => "Deleting unreferenced account read times ...",
                (times, exception) => $"Failed to delete {times.Length} account read time(s): {exception}",
                count => "Unreferenced account read times deleted",
                times => accountStorage.DeleteReadTimes(times));
        }
    }
}
