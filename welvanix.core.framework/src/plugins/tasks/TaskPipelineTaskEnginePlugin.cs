/*
 * Task engine plugin that contributes the root and regular task pipeline executors. It also
 * registers the pipeline storage feature as an external reference under a fixed name through the
 * RPC registration feature.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskPipeline;

namespace welvanix.core.framework.plugins.tasks
{
    public sealed class TaskPipelineTaskEnginePlugin : Service, ITaskEnginePlugin
    {
        public int InitializationRank => 1000;

        public Service[] GetPluginServices(System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> services) =>
            new Service[] { new RootTaskPipelineTaskExecutorService(), new TaskPipelineTaskExecutorService() };

        public void RegisterExternalResources(ServiceManager serviceManager) => serviceManager.GetFeature<IRpcExternalReferenceRegistration>().RegisterExternalFeatureReference<ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline");
    }
}
