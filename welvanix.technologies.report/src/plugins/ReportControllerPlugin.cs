/*
 * Adds the report information and report controller services to the controller host.
 * RegisterExternalResources registers ITaskPipelineStorage as an external feature under its
 * service name, so the controller side can reach the task pipeline storage through that reference.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.report.services;

namespace welvanix.technologies.report.plugins
{
    public class ReportControllerPlugin : IControllerPlugin
    {
        #region Implemented Interfaces

        #region IControllerPlugin

        public int InitializationRank
        {
            get { return 1; }
        }

        public Service[] GetPluginServices(List<welvanix.core.framework.interfaces.services.IFeature> services)
        {
            // Creates new service objects on each call, so calling this method twice yields
            // separate instances.
            return
            [
                new ReportInformationService(),
                new ReportControllerService(),
            ];
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            IRpcExternalReferenceRegistration rpcReferenceRegistration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true);

            rpcReferenceRegistration.RegisterExternalFeatureReference<ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline");
        }

        #endregion

        #endregion
    }
}
