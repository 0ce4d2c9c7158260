/*
 * Prepares the parameter of a report creation task before it runs. System entry point ids become
 * resource references, account reference ids become account references, and a missing culture and
 * time zone get defaults. The updated parameter is then stored back on the task configuration, so
 * these values are what the task carries.
 */
using System.Linq;
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.report.data;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.data.userManagement;

using Newtonsoft.Json;

namespace welvanix.technologies.report.services
{
    public sealed class ReportConfigurationTaskHandlerService : TaskEventHandlerBaseService<ReportTaskConfigurationData>
    {
        [InjectedService(RunLevel.Activate)]
        private IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Activate)]
        private IAccountReferenceUtility accountReferenceUtility;

        public override string TaskTypeId => "welvanix.tasks.report.creation";

        protected override void OnTaskExecuting(TaskConfigurationData taskConfiguration, ReportTaskConfigurationData parameter)
        {
            base.OnTaskExecuting(taskConfiguration, parameter);

            this.handleSystemEntryPointIds(parameter);
            this.handleAccountReferenceIds(parameter);

            // fix culture name and time zone if not set
            parameter.ReportConfiguration.CultureName = parameter.ReportConfiguration.CultureName ?? System.Globalization.CultureInfo.CurrentCulture.Name;
            // The defaults come from the running process's current culture and local time zone.
            // The compare provider passes CultureName to CultureInfo.GetCultureInfo, which rejects
            // null.
            parameter.ReportConfiguration.TimeZoneId = parameter.ReportConfiguration.TimeZoneId ?? TimeZoneInfo.Local.Id;

            // Writing the parameter back after all the steps makes the changes part of the task
            // configuration.
            taskConfiguration.Parameter = parameter;
        }

        /// <summary>
        /// References are rebuilt when the property lists any non-empty id, or when none exist yet,
        /// in which case the id list is empty. Existing references survive only when the property
        /// has no ids, and duplicate ids collapse in the set.
        /// </summary>
        private void handleAccountReferenceIds(ReportTaskConfigurationData parameter)
        {
            var accountReferenceIds = parameter.ReportConfiguration.Properties.GetValues("AccountReferenceIds").Where(id => !string.IsNullOrEmpty(id)).ToHashSet();
            if (accountReferenceIds.Count > 0 || parameter.ReportConfiguration.AccountReferences == null || parameter.ReportConfiguration.AccountReferences.Length == 0)
            {
                parameter.ReportConfiguration.AccountReferences = this.accountReferenceUtility.BuildAccountReferences(accountReferenceIds.ToArray(), AccountReferenceTypes.GuidSidAccountReferenceTypes);
            }
        }

        /// <summary>
        /// Non-numeric ids map to 0 and are dropped like other non-positive values. With no valid
        /// id the existing ResourceReferences stay untouched; otherwise they are replaced.
        /// </summary>
        private void handleSystemEntryPointIds(ReportTaskConfigurationData parameter)
        {
            var systemEntryPointIds = (parameter.ReportConfiguration.Properties.GetValues("SystemEntryPointIds") ?? Array.Empty<string>())
                .Select(id => int.TryParse(id, out var intId) ? intId : 0)
                .Where(id => id > 0)
                .ToHashSet();
            if (systemEntryPointIds.Count > 0)
            {
                // The window reaches one minute past the oldest and newest scan times so root
                // resources of the boundary scans fall inside. The query uses a constant-true
                // condition, and filtering by entry point id happens afterwards in memory.
                var oldestNewestScanTime = this.resourceStorage.GetOldestNewestScanTimes();
                var resources = this.ServiceManager.ReceiveQueryStorageData<ResourceData>(queryId => this.resourceStorage.QueryRootResources(
                    oldestNewestScanTime.OldestScanTime.Subtract(TimeSpan.FromMinutes(1)),
                    oldestNewestScanTime.NewestScanTime.AddMinutes(1),
                    new StorageQueryData
                    {
                        Query = new QueryData
                        {
                            Operation = 1,
                            ConstantValue = true,
                        },
                    },
                    queryId));

                parameter.ReportConfiguration.ResourceReferences = resources
                    .Select(resource => resource.Convert<ResourceReferenceData>())
                    .Where(resource => systemEntryPointIds.Contains(resource.SystemEntryPointId))
                    .ToArray();

                this.LogDebug($"SystemEntryPointIds ({JsonConvert.SerializeObject(systemEntryPointIds.ToArray())}) converted to resource references: {JsonConvert.SerializeObject(parameter.ReportConfiguration.ResourceReferences)}");
            }
        }
    }
}
