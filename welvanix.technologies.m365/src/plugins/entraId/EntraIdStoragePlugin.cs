/*
 * A storage plugin that registers the Entra Id connector under technology id 4. It supplies two
 * account-reference type resolver services: name to GUID, and GUID to GUID.
 */
using welvanix.core.framework.services;
using welvanix.technologies.m365.connector.entraId;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.services.resolver;

namespace welvanix.technologies.m365.plugins.entraId;

public class EntraIdStoragePlugin : Service, 
                            IStoragePlugin
{
    public int InitializationRank => 5000;
    
    public Service[] GetPluginServices(List<IFeature> services)
    {
        var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
        technologyConnectorRegistry.RegisterTechnologyConnector(4/*M365 Entra Id*/, new EntraIdTechnologyConnector());

        // A new pair of resolver instances is created on each call.
        return
        [
            new NameToGuidAccountReferenceTypeResolverService(),
            new GuidToGuidAccountReferenceTypeResolverService(),
        ];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
