/*
 * Controller plugin with initialization rank 10000. It returns itself as a service alongside a new
 * technology connector service and registers no external resources.
 */
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.connector;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.activeDirectory.plugins;

public sealed class ActiveDirectoryControllerPlugin : Service, IControllerPlugin
{
	/// <summary>
	/// Marked for injection by the framework at Startup run level.
	/// </summary>
	[InjectedService(welvanix.core.framework.constants.services.RunLevel.Startup)]
	private ITechnologyConnectorRegistry technologyConnectorRegistry;

	public int InitializationRank => 10000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		return new Service[]
			   {
				   this,
				   new ActiveDirectoryTechnologyConnectorService(),
			   };
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
	}
}
