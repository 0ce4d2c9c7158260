/*
 * A task engine plugin at rank 10000 that supplies a new EntraIdAccountRelationAnalyzerService
 * each time services are requested. It registers no external resources.
 */
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.analyzer;

namespace welvanix.technologies.m365.plugins.entraId;

internal class EntraIdAnalyzerTaskEnginePlugin : Service,
                                           ITaskEnginePlugin
{
    public int InitializationRank => 10000;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        return [new EntraIdAccountRelationAnalyzerService()];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
