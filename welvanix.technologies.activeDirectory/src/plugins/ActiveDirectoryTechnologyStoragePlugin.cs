/*
 * Storage plugin with initialization rank 5000 whose only contribution is a technology connector
 * service; it registers no external resources.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.connector;

namespace welvanix.technologies.activeDirectory.plugins;

public sealed class ActiveDirectoryTechnologyStoragePlugin : Service,IStoragePlugin
{
	public int InitializationRank => 5000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		// A new connector service instance is created on each call.
		return new Service[] { new ActiveDirectoryTechnologyConnectorService(),};
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
	}
}
