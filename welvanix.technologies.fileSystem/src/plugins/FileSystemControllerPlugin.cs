/*
 * Gives the controller the file system analyzer ids and the connectors. GetPluginServices
 * registers the five analyzer ids without further information and returns this instance together
 * with the connector service. Because this instance is returned as a service, its Register
 * override runs once the registry has been injected. There the local account connector for
 * technology 3 is registered.
 */
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.fileSystem.analyzer;
using welvanix.technologies.fileSystem.connector;

namespace welvanix.technologies.fileSystem.plugins;

/// <summary>
/// Declares the file system analyzers to the controller and gives it the file system and local
/// account connectors; it returns itself so its Register runs with the injected registry.
/// </summary>
public sealed class FileSystemControllerPlugin : Service, IControllerPlugin
{
	/// <summary>
	/// Injected at the Register run level, so it is available in Register but not yet in
	/// GetPluginServices.
	/// </summary>
	[InjectedService(RunLevel.Register)]
	private ITechnologyConnectorRegistry technologyConnectorRegistry;

	public int InitializationRank => 10000;

	public Service[] GetPluginServices(List<IFeature> services)
	{
		var analyzerInformationRegistry = services.GetService<IAnalyzerInformationRegistry>(true);
		// Each id is registered with null as its second argument.
		foreach (var analyzerId in new[] { CustomShareAnalyzerService.Id, EveryoneShareFullControlAnalyzerService.Id, InheritedSharePermissionsAnalyzerService.Id, OpenShareAnalyzerService.Id, RestrictedModifyResourceTreeAnalyzer.Id })
		{
			analyzerInformationRegistry.RegisterAnalyzer(analyzerId, null);
		}

		// Returning this instance is what makes the host call Register on it.
		return new Service[] { this, new FileSystemTechnologyConnectorService() };
	}

	public void RegisterExternalResources(ServiceManager serviceManager)
	{
	}

	/// <summary>
	/// base.Register runs first; the local account connector is then registered through the
	/// injected registry.
	/// </summary>
	protected override void Register()
	{
		base.Register();
		technologyConnectorRegistry.RegisterTechnologyConnector(3, new WindowsLocalAccountTechnologyConnector());
	}
}
