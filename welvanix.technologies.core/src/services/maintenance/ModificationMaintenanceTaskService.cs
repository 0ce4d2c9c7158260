/*
 * Deletes modifications whose listed analyses have all disappeared. It snapshots the ids of the
 * analyses that exist, selects the modifications that reference analyses but none of the existing
 * ones, and deletes each match through ExecuteMaintenanceTasks and modification storage.
 * Modifications without analysis ids are left untouched.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.modification;

namespace welvanix.technologies.core.services.maintenance
{
    /// <summary>
    /// Deletes modifications none of whose analyses exists any more.
    /// </summary>
    public sealed class ModificationMaintenanceTaskService : MaintenanceTaskService
    {
        [InjectedService(RunLevel.Activate)]
        private IAnalysisResultReadStorage analysisResultReadStorage;
        [InjectedService(RunLevel.Activate)]
        private IModificationStorage modificationStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveUnreferencedData;
        /// <summary>
        /// Clamped into 0..23, with 3 as the default hour.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.modifications.localTimeExecutionHour", 3) ?? 3));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.modifications.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            // One snapshot of analysis ids serves every modification in this run.
            var analysisIds = analysisResultReadStorage.GetAllAvailableAnalyses().Select(analysis => analysis.AnalysisId).ToArray();
            // AnalysisIds [7, 8] with only 8 existing is kept, and with neither existing it is
            // deleted. A null or empty AnalysisIds fails the length check, so such modifications
            // are never selected.
            var modifications = modificationStorage.GetAllModificationInformation()
                .Where(modification => modification.AnalysisIds?.Length > 0 && !modification.AnalysisIds.Any(analysisIds.Contains)).ToArray();
            ExecuteMaintenanceTasks(modifications, "maintenance.storage.modifications",
                count => $"Deleting {count} modification(s) without analysis ...",
                (modification, exception) => $"Failed to delete modification ({modification.ModificationId}): {exception}",
                count => $"{count} modification(s) deleted",
                modification => modificationStorage.DeleteModification(modification.ModificationId));
        }
    }
}
