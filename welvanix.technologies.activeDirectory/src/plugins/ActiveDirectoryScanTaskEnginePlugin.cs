/*
 * Task engine plugin with initialization rank 5000. It supplies a new Active Directory service and
 * technology connector service, and binds four storage interfaces to remote feature names: task
 * agent, task configuration, resource and resource scan storage.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.connector;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.activeDirectory.plugins;

public sealed class ActiveDirectoryScanTaskEnginePlugin : Service, ITaskEnginePlugin
{
	public int InitializationRank => 5000;

	/// <summary>
	/// Fresh service instances are created on every call.
	/// </summary>
	public Service[] GetPluginServices(List<IFeature> services)
	{
		return new Service[]
			   {
				   new ActiveDirectoryService(),
				   new ActiveDirectoryTechnologyConnectorService(),
			   };
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
		// The registration feature is fetched anew for each binding; each call maps the interface
		// to the remote feature name given.
		serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
					  .RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");

		serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
					  .RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");

		serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
					  .RegisterExternalFeatureReference<IResourceStorage>("welvanix.resource.storage");

		serviceManager.GetFeature<IRpcExternalReferenceRegistration>()
					  .RegisterExternalFeatureReference<IResourceScanStorage>("welvanix.resource.scanStorage");
	}
}
