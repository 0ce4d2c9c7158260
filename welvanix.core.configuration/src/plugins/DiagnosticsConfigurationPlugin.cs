/*
 * A configuration plugin with initialization rank 10 that contributes one
 * DiagnosticsConfigurationService. It ignores the feature list passed to GetPluginServices and
 * registers no external resources.
 */
using System.Collections.Generic;

using welvanix.core.configuration.services;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.plugins
{
    public sealed class DiagnosticsConfigurationPlugin : IConfigurationPlugin
    {
        public int InitializationRank { get; } = 10;

        public Service[] GetPluginServices(List<IFeature> services)
        {
            var diagnosticsService = new DiagnosticsConfigurationService();
            return new Service[] {diagnosticsService};
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }
    }
}
