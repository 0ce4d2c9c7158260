/*
 * A claim-services plugin for Teams. When services are gathered, it registers the Teams connector
 * under technology id 5 and returns the Microsoft 365 claim and Teams resource-config claim
 * services. It adds a Microsoft365Service only when the feature list has no IMicrosoft365 yet. The
 * four remote storage references are registered only if GetPluginServices finished without
 * throwing, so that call must come first.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.m365.connector.teams;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.services;
using welvanix.technologies.m365.services.teams;
using welvanix.technologies.core.interfaces.connector;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.technologies.m365.plugins.teams;

internal class TeamsClaimServicePlugin : Service,
                                          IClaimServicesPlugin
{
    /// <summary>
    /// Stays false until GetPluginServices succeeds, which keeps RegisterExternalResources from
    /// doing anything otherwise.
    /// </summary>
    private bool registerExternalResources;

    public int InitializationRank => 201;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        try
        {
            //register graph api for ms365
            var technologyConnectorRegistry = services.GetService<ITechnologyConnectorRegistry>(true);
            technologyConnectorRegistry.RegisterTechnologyConnector(5/*M365 Teams*/, new TeamsTechnologyConnector());
            var serviceList = new List<Service>();
            // Checks for an existing IMicrosoft365 so that a second Microsoft365Service is not
            // added when another plugin already supplied one.
            var microsoft365Service = services.FirstOrDefault(service => service is IMicrosoft365);
            if (microsoft365Service is null)
            {
                serviceList.Add(new Microsoft365Service());
            }

            // This flag is set only after the connector registration has succeeded. An exception
            // before this point leaves it false.
            this.registerExternalResources = true;
            var claimService = new Microsoft365ClaimService();
            serviceList.Add(claimService);
            serviceList.Add(new TeamsResourceConfigClaimService());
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
