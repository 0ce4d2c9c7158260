/*
 * Supplies the Active Directory claim services and registers the remote storage references they
 * use. GetPluginServices builds the service list and sets a flag. RegisterExternalResources
 * registers four storage references only when that flag is set, so it must run after
 * GetPluginServices. If building the list throws, only a technology connector service is returned,
 * and when the throw comes before the flag is set, no references are registered.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.connector;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.interfaces.configuration;

namespace welvanix.technologies.activeDirectory.plugins;

public sealed class ActiveDirectoryClaimServicesPlugin : IClaimServicesPlugin
{
	private bool registerExternalResources;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		try
		{
			var serviceList = new List<Service>();

			if (serviceList.FirstOrDefault(s => s is IActiveDirectory) == null)
			{
				serviceList.Add(new ActiveDirectoryService());
			}

			var claimService = new ActiveDirectoryClaimService();

			// Set only after both services above are constructed, so a failure in either leaves
			// external registration off.
			registerExternalResources = true;

			serviceList.Add(claimService);
			serviceList.Add(new ActiveDirectoryResourceConfigClaimService());
			serviceList.Add(new ActiveDirectoryTechnologyConnectorService());

			return serviceList.ToArray();
		}
		catch
		{
			return new Service[] { new ActiveDirectoryTechnologyConnectorService(), };
		}
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
		if (registerExternalResources)
		{
			// Each call binds a storage interface to the given remote feature name through the RPC
			// external reference registration feature.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
						  .RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
						  .RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
						  .RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
						  .RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage");
		}
	}

	public int InitializationRank { get; } = 200;
}
