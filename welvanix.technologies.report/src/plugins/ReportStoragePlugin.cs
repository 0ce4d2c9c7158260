/*
 * Adds report maintenance and configuration-task handling to the storage host. GetPluginServices
 * also registers the report creation workflow for the creation task type as part of building its
 * service list.
 */
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.services;
using welvanix.technologies.report.constants;
using welvanix.technologies.report.services;
using welvanix.technologies.report.tasks;
using static welvanix.core.framework.extensions.ServicesExtension;

namespace welvanix.technologies.report.plugins
{
    public class ReportStoragePlugin : Service, IStoragePlugin
    {
        #region Implemented Interfaces

        #region IStoragePlugin

        public int InitializationRank
        {
            get { return 100; }
        }

        public Service[] GetPluginServices(List<welvanix.core.framework.interfaces.services.IFeature> services)
        {
            // The workflow registry is looked up in the services list passed in, so it must
            // already be among the gathered services when this method runs. Each call registers a
            // new ReportCreationTaskWorkflow instance.
            services.GetService<welvanix.core.framework.interfaces.tasks.ITaskWorkflowRegistry>().RegisterTaskWorkflow(ReportTaskTypes.ReportCreationTaskTypeId, new ReportCreationTaskWorkflow());

            return
            [
                new ReportMaintenanceTaskService(),
                new ReportConfigurationTaskHandlerService()
            ];
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
        }

        #endregion

        #endregion
    }
}
