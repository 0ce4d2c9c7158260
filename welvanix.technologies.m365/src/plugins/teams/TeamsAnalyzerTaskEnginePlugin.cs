/*
 * A task engine plugin at rank 10000. It returns a new EntraIdAccountRelationAnalyzerService, the
 * same analyzer type the Entra Id task engine plugin supplies.
 */
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.analyzer;

namespace welvanix.technologies.m365.plugins.teams;

internal class TeamsAnalyzerTaskEnginePlugin : Service,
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
