/*
 * A controller plugin at initialization rank 10000 that contributes a new Microsoft365Service and
 * a new Microsoft365AdminService. It registers no external resources.
 */
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.m365.services;

namespace welvanix.technologies.m365.plugins;

public sealed class Microsoft365ControllerPlugin : IControllerPlugin
{
    public int InitializationRank => 10000;

    public Service[] GetPluginServices(List<IFeature> services)
    {
        return [new Microsoft365Service(), new Microsoft365AdminService()];
    }

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
