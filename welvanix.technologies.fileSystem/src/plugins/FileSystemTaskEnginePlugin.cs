/*
 * Assembles the task engine services for file servers. GetPluginServices registers the local
 * account connector for technology 3. It returns the connector service and the five analyzers,
 * plus a native local security authority when no service provides one. RegisterExternalResources
 * always registers the remote task and resource storages that the scan and analyzer code reads
 * from.
 */
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.fileSystem.analyzer;
using welvanix.technologies.fileSystem.connector;
using welvanix.technologies.fileSystem.services;

namespace welvanix.technologies.fileSystem.plugins;

/// <summary>
/// Scans file servers and their local accounts in the task engine, and runs the share and ACL
/// analyzers there.
/// </summary>
public sealed class FileSystemTaskEnginePlugin : Service, ITaskEnginePlugin
{
	public int InitializationRank => 5000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		// The registry is required; the connector is registered before any service is created.
		services.GetService<ITechnologyConnectorRegistry>(true).RegisterTechnologyConnector(3, new WindowsLocalAccountTechnologyConnector());
		var serviceList = new List<Service>
		{
			new FileSystemTechnologyConnectorService(),
			new CustomShareAnalyzerService(),
			new EveryoneShareFullControlAnalyzerService(),
			new InheritedSharePermissionsAnalyzerService(),
			new OpenShareAnalyzerService(),
			new RestrictedModifyResourceTreeAnalyzer(),
		};
		// The native authority is added last and only when none of the existing services
		// implements ILocalSecurityAuthority.
		if (services.FirstOrDefault(s => s is ILocalSecurityAuthority) == null)
		{
			serviceList.Add(new NativeLocalSecurityAuthorityService());
		}

		return serviceList.ToArray();
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
		// Unlike the claim services plugin, this registration has no flag and runs on every call.
		var registration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>();
		registration.RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
		registration.RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
		registration.RegisterExternalFeatureReference<IResourceStorage>("welvanix.resource.storage");
		registration.RegisterExternalFeatureReference<IResourceScanStorage>("welvanix.resource.scanStorage");
	}
}
