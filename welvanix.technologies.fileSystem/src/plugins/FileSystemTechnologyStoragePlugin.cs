/*
 * Plugs the file system technology into the storage: from the features passed in it takes the
 * connector registry, registers a local account connector there under technology id 3, and returns
 * a single file system connector service for the storage to run.
 */
using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.fileSystem.connector;

namespace welvanix.technologies.fileSystem.plugins;

/// <summary>
/// Gives the storage the file system and local account connectors.
/// </summary>
public sealed class FileSystemTechnologyStoragePlugin : Service, IStoragePlugin
{
	public int InitializationRank => 5000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		services.GetService<ITechnologyConnectorRegistry>(true).RegisterTechnologyConnector(3, new WindowsLocalAccountTechnologyConnector());
		return new Service[] { new FileSystemTechnologyConnectorService() };
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
	}
}
