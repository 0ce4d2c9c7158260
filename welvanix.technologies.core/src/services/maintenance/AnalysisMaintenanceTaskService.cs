/*
 * Finds stored analyses that name at least one scan id missing from resource storage and deletes
 * them through the shared maintenance runner. Execute first collects the ids of the scans that
 * still exist, then filters the analyses against them, then hands the matches to
 * ExecuteMaintenanceTasks with start, per-item failure and finish log texts.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services.maintenance;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.core.services.maintenance
{
    /// <summary>
    /// Deletes analyses of which a scan no longer exists.
    /// </summary>
    public sealed class AnalysisMaintenanceTaskService : MaintenanceTaskService
    {
        /// <summary>
        /// Resolved at the Activate run level, so it is set before Execute runs; it is the source
        /// of the existing scan ids.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Activate)]
        private IAnalysisResultReadStorage analysisResultReadStorage;
        [InjectedService(RunLevel.Activate)]
        private IAnalysisResultWriteStorage analysisResultWriteStorage;

        public override MaintenanceTaskPriority Priority => MaintenanceTaskPriority.RemoveUnreferencedData;
        /// <summary>
        /// The configured hour is clamped into 0..23, so 30 becomes 23 and -5 becomes 0; a missing
        /// configuration gives 2.
        /// </summary>
        protected override int LocalExecutionHour => Math.Min(23, Math.Max(0, applicationConfiguration?.GetValue("maintenance.storage.analyses.localTimeExecutionHour", 2) ?? 2));
        protected override bool ExecuteOnStartup => applicationConfiguration?.GetValue("maintenance.storage.analyses.executeOnStartup", false) ?? false;

        protected override void Execute()
        {
            // The existing scan ids are materialised once so that every analysis is tested against
            // the same snapshot.
            var scanIds = resourceStorage.GetAllAvailableResourceScans().Select(scan => scan.ScanId).ToArray();
            // An analysis matches as soon as one of its scan ids is unknown: scans [4, 9] with
            // only 4 existing is deleted. Null ScanIds makes the comparison false, so such
            // analyses are kept.
            var analyses = analysisResultReadStorage.GetAllAvailableAnalyses()
                .Where(analysis => analysis.ScanIds?.Any(scanId => !scanIds.Contains(scanId)) == true).ToArray();
            ExecuteMaintenanceTasks(analyses, "maintenance.storage.analyses",
                count => $"Deleting {count} analysis(es) without scan ...",
                (analysis, exception) => $"Failed to delete analysis ({analysis.AnalysisId}): {exception}",
                count => $"{count} analysis(es) deleted",
                analysis => analysisResultWriteStorage.DeleteAnalysis(analysis.AnalysisId));
        }
    }
}
