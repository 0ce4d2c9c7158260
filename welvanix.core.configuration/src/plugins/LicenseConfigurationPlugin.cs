/*
 * A configuration plugin with initialization rank 10. When asked for its services, it first looks
 * up the RPC external reference registration among the supplied features. It registers the license
 * storage interface there under a fixed name, then returns one LicenseConfigurationService. It
 * registers no external resources.
 */
using System.Collections.Generic;

using welvanix.core.configuration.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.core.configuration.plugins
{
    public sealed class LicenseConfigurationPlugin : IConfigurationPlugin
    {
        public int InitializationRank { get; } = 10;

        public Service[] GetPluginServices(List<IFeature> services)
        {
            services.GetService<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ILicenseStorage>("welvanix.services.storage.license");

            var licenseService = new LicenseConfigurationService();
            return new Service[] {licenseService};
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }
    }
}
