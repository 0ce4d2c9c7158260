/*
 * Loads the report configuration files at Initialize, then at Load registers this instance as the
 * RPC feature "welvanix.reports.information". Callers then ask it which template combinations
 * exist for a report type, answered from the loaded configuration alone.
 */
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;

namespace welvanix.technologies.report.services
{
    /// <summary>
    /// Lists the report configurations that the report configuration files offer: one per
    /// "templates.&lt;type&gt;.&lt;culture&gt;.&lt;format&gt;" entry, Word and Excel formats also as PDF.
    /// </summary>
    public sealed class ReportInformationService : Service, IReportInformation
    {
        /// <summary>
        /// Filled by ConfigurationLoader in Initialize; GetAvailableReportConfigurations reads only
        /// from it.
        /// </summary>
        private readonly ConfigurationHandler reportConfiguration = new ConfigurationHandler();

        [InjectedService(RunLevel.Initialize)]
        private IFileSystem fileSystem;

        [InjectedService(RunLevel.Initialize)]
        private IFileWatcher fileWatcher;

        [InjectedService(RunLevel.Initialize)]
        private IApplicationPath applicationPath;

        [InjectedService(RunLevel.Load)]
        private IRpcFeatureRegistration rpcFeatureRegistration;

        protected override void Load()
        {
            base.Load();
            // The feature gets a factory that returns this instance, so every caller reaches this
            // same object.
            rpcFeatureRegistration.RegisterRpcFeature("welvanix.reports.information", () => this, true, false);
        }

        protected override void Initialize()
        {
            base.Initialize();
            // Gives the loader both configuration folders, the main file name and a wildcard for
            // extra report files, plus the file watcher and the log callbacks.
            new ConfigurationLoader().Load(reportConfiguration, fileSystem, fileWatcher, LogDebug, LogError,
                new[] { applicationPath.InstallationConfigurationPath, applicationPath.MachineConfigurationPath },
                new[] { "welvanix.reports.config.json", "welvanix.reports.*.config.json" });
        }

        public AvailableReportConfigurationData[] GetAvailableReportConfigurations(string reportType)
        {
            // Walks two levels under templates.<type>, culture names and then format names. For
            // example, culture en-US with formats docx and csv gives three entries: docx, docx
            // converted to PDF, and csv.
            var typePath = "templates." + reportType;
            return reportConfiguration.GetValuePathChildrenNames(typePath)
                .SelectMany(cultureName => reportConfiguration.GetValuePathChildrenNames(typePath + "." + cultureName)
                    .SelectMany(reportFormat => (reportFormat == "docx" || reportFormat == "xlsx" ? new[] { false, true } : new[] { false })
                        .Select(convertToPdf => new AvailableReportConfigurationData { ReportType = reportType, CultureName = cultureName, ReportFormat = reportFormat, ConvertToPdf = convertToPdf })))
                .ToArray();
        }
    }
}
