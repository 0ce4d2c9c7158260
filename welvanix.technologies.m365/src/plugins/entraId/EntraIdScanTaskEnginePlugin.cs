/*
 * A task engine plugin for Entra Id scans. It registers the Entra Id connector under technology id
 * 4 and makes sure the shared feature list holds a Microsoft365Service. It contributes no services
 * of its own. Its external resources, the task agent, task configuration, resource and resource
 * scan storages, are always registered, because no flag gates them.
 */
using welvanix.technologies.core.interfaces.scan;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.services;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.interfaces.tasks;
using welvanix.technologies.m365.connector.entraId;
using welvanix.core.framework.extensions;
using welvanix.technologies.m365.interfaces;

namespace welvanix.technologies.m365.plugins.entraId;

internal class EntraIdScanTaskEnginePlugin : Service,
                                           ITaskEnginePlugin
{
    public int InitializationRank => 5000;
    
    public Service[] GetPluginServices(List<IFeature> services)
    {
        //register graph api for ms365
        var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
        technologyConnectorRegistry.RegisterTechnologyConnector(4/*M365 Entra Id*/, new EntraIdTechnologyConnector());
        
        // The Microsoft365Service is added directly into the caller's feature list rather than
        // returned, and only when no IMicrosoft365 is present yet.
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
