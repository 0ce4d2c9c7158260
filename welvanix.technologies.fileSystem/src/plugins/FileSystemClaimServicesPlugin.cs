/*
 * Supplies the file system claim services to the host and wires their remote dependencies.
 * GetPluginServices registers the local account connector for technology 3 and adds a native local
 * security authority only if no service already provides one. It then returns the credential
 * check, resource configuration and connector services. RegisterExternalResources registers the
 * remote storages that these services use, but only after GetPluginServices has progressed far
 * enough to set the flag.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.fileSystem.connector;
using welvanix.technologies.fileSystem.services;

namespace welvanix.technologies.fileSystem.plugins;

/// <summary>
/// File server claim services: credential check, share and folder configuration, and the local
/// accounts of the servers (technology 3).
/// </summary>
public sealed class FileSystemClaimServicesPlugin : IClaimServicesPlugin
{
	/// <summary>
	/// False unless GetPluginServices got past adding the credential check service; while false,
	/// RegisterExternalResources registers nothing.
	/// </summary>
	private bool registerExternalResources;

	public int InitializationRank => 200;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		try
		{
			// Any exception here or further down, including a failed registry lookup, is handled
			// by the catch block.
			services.GetService<ITechnologyConnectorRegistry>(true).RegisterTechnologyConnector(3, new WindowsLocalAccountTechnologyConnector());
			var serviceList = new List<Service>();
			// A local authority already present among the services takes precedence over the
			// native one.
			if (services.FirstOrDefault(s => s is ILocalSecurityAuthority) == null)
			{
				serviceList.Add(new NativeLocalSecurityAuthorityService());
			}

			serviceList.Add(new FileSystemCredentialCheckClaimService());
			registerExternalResources = true;
			serviceList.Add(new FileSystemResourceConfigClaimService());
			serviceList.Add(new FileSystemTechnologyConnectorService());
			return serviceList.ToArray();
		}
		catch
		{
			// The fallback offers only the connector service, so none of the claim services are
			// present after a failure.
			return new Service[] { new FileSystemTechnologyConnectorService() };
		}
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
		if (!registerExternalResources)
		{
			return;
		}

		// Maps each storage interface to the name under which it is resolved remotely.
		var registration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>();
		registration.RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim");
		registration.RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
		registration.RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential");
		registration.RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage");
	}
}
