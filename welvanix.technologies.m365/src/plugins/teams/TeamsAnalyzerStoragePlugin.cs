/*
 * A storage plugin at rank 5000 that contributes no services and registers no external resources.
 */
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.technologies.m365.plugins.teams;

internal class TeamsAnalyzerStoragePlugin : Service,
                                           IStoragePlugin
{
    public int InitializationRank => 5000;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        return [];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
