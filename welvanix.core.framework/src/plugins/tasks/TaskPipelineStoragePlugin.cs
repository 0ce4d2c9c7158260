/*
 * Storage plugin for task pipelines. It registers the root and regular pipeline workflows under
 * fixed names in the workflow registry taken from the collected services, then contributes
 * maintenance, event handler and expression environment registry services. It registers no
 * external resources.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.maintenance;
using welvanix.core.framework.services.tasks.taskPipeline;
using System.Collections.Generic;

namespace welvanix.core.framework.plugins.tasks
{
    public sealed class TaskPipelineStoragePlugin : Service, IStoragePlugin
    {
        public int InitializationRank => 1000;

        public Service[] GetPluginServices(List<IFeature> services)
        {
            // The registry is looked up separately for each registration, and both names are
            // distinct keys.
            ServicesExtension.GetService<ITaskWorkflowRegistry>(services).RegisterTaskWorkflow("welvanix.taskPipeline.root", new RootTaskPipelineTaskWorkflow());
            ServicesExtension.GetService<ITaskWorkflowRegistry>(services).RegisterTaskWorkflow("welvanix.taskPipeline", new TaskPipelineTaskWorkflow());
            return new Service[] { new TaskPipelineMaintenanceTaskService(), new RootTaskPipelineTaskEventHandlerService(), new TaskPipelineTaskEventHandlerService(), new TaskPipelineExpressionEnvironmentRegistryService() };
        }

        public void RegisterExternalResources(ServiceManager serviceManager) { }
    }
}
