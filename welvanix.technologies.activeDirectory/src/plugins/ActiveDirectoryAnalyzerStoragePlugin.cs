/*
 * Storage plugin with initialization rank 10000 that contributes no services and registers no
 * external resources, though it is itself a Service.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.technologies.activeDirectory.plugins;

public sealed class ActiveDirectoryAnalyzerStoragePlugin : Service, IStoragePlugin
{
	public int InitializationRank => 10000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		return new Service[] { };
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
	}
}
