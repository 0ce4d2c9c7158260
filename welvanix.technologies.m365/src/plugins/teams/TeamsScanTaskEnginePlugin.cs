/*
 * A task engine plugin for Teams scans. It registers the Teams connector under technology id 5 and
 * makes sure the shared feature list holds a Microsoft365Service. It contributes no services of
 * its own. The task agent, task configuration, resource and resource scan storages are always
 * registered as external references, because no flag gates them.
 */
using welvanix.technologies.core.interfaces.scan;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.services;
using welvanix.technologies.m365.services.teams;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.interfaces.tasks;
using welvanix.technologies.m365.connector.teams;
using welvanix.core.framework.extensions;
using welvanix.technologies.m365.interfaces;

namespace welvanix.technologies.m365.plugins.teams;

internal class TeamsScanTaskEnginePlugin : Service,
                                           ITaskEnginePlugin
{
    public int InitializationRank => 5000;
    
    public Service[] GetPluginServices(List<IFeature> services)
    {
        //register graph api for ms365
        var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
        technologyConnectorRegistry.RegisterTechnologyConnector(5/*M365 Teams*/, new TeamsTechnologyConnector());
        
        // The Microsoft365Service goes directly into the caller's feature list rather than the
        // return value, and only when no IMicrosoft365 is present yet.
        var microsoft365Service = services.FirstOrDefault(service => service is IMicrosoft365);
        if (microsoft365Service is null)
        {
            services.Add(new Microsoft365Service());
        }
        
        // An empty result means this plugin adds nothing beyond the list change above.
        return [];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
        // Each call binds one storage interface to a named remote feature.
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IResourceStorage>("welvanix.resource.storage");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IResourceScanStorage>("welvanix.resource.scanStorage");
    }
}
