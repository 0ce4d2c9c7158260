/*
 * Registers the report feature with the task engine at initialization rank 1. It contributes a
 * single ReportGeneratorManagerService and no external resources.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.report.services;
using welvanix.core.framework.services;

namespace welvanix.core.framework.report.plugins;

public sealed class ReportTaskEnginePlugin: ITaskEnginePlugin
{
    public int InitializationRank => 1;

    public Service[] GetPluginServices(List<IFeature> services) => [new ReportGeneratorManagerService()];

    public void RegisterExternalResources(ServiceManager serviceManager)
    {
    }
}
