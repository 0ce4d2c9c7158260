/*
 * Supplies the start list as a single read at registration. Registering a handler reads the
 * "microServices" values from the application configuration, logs their count and file names, and
 * calls the handler at once. The handler is not stored, so nothing here calls it again.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.program;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.program;

using System;
using System.Linq;

namespace welvanix.core.framework.services.program
{
    /// <summary>
    /// Reads the micro service start list of the main service from the setting "microServices"
    /// and hands it to each registered handler.
    /// </summary>
    public class ProgramMainServiceMicroServiceConfigurationService : Service, IMicroServiceConfiguration
    {
        public const string MicroServicesConfigurationValuePath = "microServices";

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        public void RegisterConfigurationChangedHandler(Action<MicroServiceStartInfoData[]> onConfigurationChanged)
        {
            // Passes an empty array as the default, so the log line and the handler work on an
            // array instead of null.
            var microServiceStartInfos = this.applicationConfiguration.GetValues(MicroServicesConfigurationValuePath, Array.Empty<MicroServiceStartInfoData>());

            LogDebug($"{microServiceStartInfos.Length} micro service(s) configured: {string.Join(", ", microServiceStartInfos.Select(msi => msi.ProcessFileName))}");

            onConfigurationChanged(microServiceStartInfos);
        }
    }
}
