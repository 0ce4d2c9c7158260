/*
 * Resolves a LanguageStringData id into text for the current culture. On the first record it
 * builds a ServiceManager for the common application services cluster, registers the core,
 * technology and suite language-string resource services, and runs them at the Initialize level.
 * Later records in the same invocation reuse that manager and only look up the ILanguageStrings
 * feature.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Management.Automation;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services;
using welvanix.core.framework.services.communication;
using welvanix.core.framework.services.localization;
using welvanix.suite.core.services;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.services.localization;

namespace welvanix.suite.powerShell.commands.commonCommands {
    /// <summary>
    ///     Gets a localized language string
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "CaroString")]
    [OutputType(typeof(string))]
    [SuppressMessage("ReSharper", "UnusedType.Global")]
    public sealed class GetStringCommand : NoSessionCommand {
        /// <summary>
        ///     get/set service manager
        /// </summary>
        private ServiceManager serviceManager;

        /// <summary>
        ///     get/set language string id
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public LanguageStringData LanguageString { get; set; }

        /// <summary>
        ///     process powershell command
        /// </summary>
        protected override void ProcessRecord() {
            // The manager is kept in a field, so piped input builds it once per cmdlet instance
            // rather than once per record.
            if (serviceManager == null) {
                serviceManager = new ServiceManager(FrameworkServiceClusters.CommonApplicationServices);
                serviceManager.RegisterService(new CoreLanguageStringResourceService(), true);
                serviceManager.RegisterService(new TechnologyLanguageStringResourceService(), true);
                serviceManager.RegisterService(new SuiteLanguageStringResourceService(), true);
                // All three registrations come before this call, and the feature lookup below runs
                // only after it.
                serviceManager.RunServices(RunLevel.Initialize);
            }

            // CultureInfo.CurrentCulture makes the result follow the culture of the running
            // thread, so the same id can give different text in differently configured shells.
            WriteObject(serviceManager.GetFeature<ILanguageStrings>(true, false).GetLanguageString(LanguageString, CultureInfo.CurrentCulture));
        }
    }
}
