/*
 * A storage plugin that registers the Teams connector under technology id 5 as a side effect of
 * gathering services. It contributes no services and registers no external resources.
 */
using welvanix.core.framework.services;
using welvanix.technologies.m365.connector.teams;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.plugins.teams;

public class TeamsScanStoragePlugin : Service, 
                            IStoragePlugin
{
    public int InitializationRank => 5000;
    
    public Service[] GetPluginServices(List<IFeature> services)
    {
        var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
        technologyConnectorRegistry.RegisterTechnologyConnector(5/*M365 Teams*/, new TeamsTechnologyConnector());
        // The registration above is the plugin's only effect.
        return [];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
