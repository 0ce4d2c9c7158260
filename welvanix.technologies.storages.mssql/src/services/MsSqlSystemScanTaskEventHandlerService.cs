/*
 * Handles rescheduling of tasks of type welvanix.scanner.system. When a task is rescheduled, it
 * checks the result of the task's previous run. If that run had created a scan with a positive id,
 * it calls a stored database command to restart the last incomplete step of closing that scan. The
 * database access is injected at load run level.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.services.tasks;
using welvanix.technologies.core.data.scanner;
using System.Collections.Generic;

namespace welvanix.technologies.storages.mssql.services
{
    public sealed class MsSqlSystemScanTaskEventHandlerService : TaskEventHandlerBaseService<SystemScanTaskParameter>
    {
        [InjectedService(RunLevel.Load)]
        private IDataBaseCommandExecution dataBaseCommandExecution = null;

        public override string TaskTypeId => "welvanix.scanner.system";

        protected override void OnTaskRescheduled(TaskConfigurationData taskConfiguration, SystemScanTaskParameter parameter)
        {
            // The base handling runs first, so the close step is restarted only after it has
            // finished.
            base.OnTaskRescheduled(taskConfiguration, parameter);

            if(taskConfiguration.PreviousResult?.Value is SystemScanTaskResult result)
            {
                // Both checks are needed: a run that created no scan, or that has no positive id,
                // leaves nothing to close.
                if(result.IsCreated && result.ScanId > 0)
                {
                    LogInfo($"Rescheduling CloseScan for scan-id {result.ScanId}.");
                    dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanRestartIncompleteLastStep",
                                                            new Dictionary<string, object>
                                                            {
                                                                {"@ScanId", result.ScanId },
                                                            });
                }
            }
        }
    }
}
