/*
 * A claim-services plugin for Entra Id. When services are gathered, it registers the Entra Id
 * connector under technology id 4 and returns the Microsoft 365 claim and resource-config claim
 * services. It adds a Microsoft365Service only when the feature list has no IMicrosoft365 yet. The
 * private flag ties the two methods together: the four remote storage references are registered
 * only if GetPluginServices finished without throwing, so it must run first.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.m365.connector.entraId;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services;
using welvanix.technologies.m365.services.entraId;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.technologies.m365.plugins.entraId;

internal class EntraIdClaimServicePlugin : Service, 
                                           IClaimServicesPlugin
{
    /// <summary>
    /// Stays false until GetPluginServices succeeds. While it is false, RegisterExternalResources
    /// does nothing.
    /// </summary>
    private bool registerExternalResources;
    
    public int InitializationRank => 200;
    public Service[] GetPluginServices(List<IFeature> services)
    {
        try
        {
            //register graph api for ms365
            var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
            technologyConnectorRegistry.RegisterTechnologyConnector(4/*M365 Entra Id*/, new EntraIdTechnologyConnector());
            var serviceList         = new List<Service>();
            // Checks for an existing IMicrosoft365 so that a second Microsoft365Service is not
            // added when another plugin already supplied one.
            var microsoft365Service = services.FirstOrDefault(service => service is IMicrosoft365);
            if (microsoft365Service is null)
            {
                serviceList.Add(new Microsoft365Service());
            }
    
            var claimService = new Microsoft365ClaimService();
            // This flag is set only after the connector registration has succeeded. An exception
            // at any earlier step leaves it false.
            this.registerExternalResources = true;
            serviceList.Add(claimService);
            serviceList.Add(new EntraIdResourceConfigClaimService());
            return serviceList.ToArray();
        }
        catch
        {
            // Any exception yields no services and leaves the flag false, so no external
            // references are registered either.
            return new Service[0];
        }
    }
    
    public void RegisterExternalResources(ServiceManager serviceManager)
    {
        if (!this.registerExternalResources)
        {
            return;
        }
        // Binds each storage interface to the remote feature with the given name, through the RPC
        // external-reference registration.
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential");
        serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage");
    }
}
