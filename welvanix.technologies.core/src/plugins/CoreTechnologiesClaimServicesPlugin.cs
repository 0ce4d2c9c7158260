/*
 * Adds two registries to claim services: GetPluginServices builds a new resource-config registry
 * service and a new connector registry service on every call, ignoring the feature list it is
 * given, and RegisterExternalResources registers nothing.
 */
using System.Collections.Generic; 
using welvanix.core.framework.interfaces.plugins; 
using welvanix.core.framework.interfaces.services; 
using welvanix.core.framework.services; 
using welvanix.technologies.core.services.claims; 
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.scan; 

namespace welvanix.technologies.core.plugins; 

public sealed class CoreTechnologiesClaimServicesPlugin : IClaimServicesPlugin 
{ 
	public int InitializationRank { get; } = 100; 

	public Service[] GetPluginServices(List<IFeature> services) 
		=> new Service[] 
		{ 
			new ClaimsResourceConfigRegistryService(), 
			new TechnologyConnectorRegistryService() 
		}; 

	public void RegisterExternalResources(ServiceManager serviceManager) 
	{ 
	} 
} 
