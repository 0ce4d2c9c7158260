/*
 * Supplies the task engine with the report pipeline: the provider registry, five data provider
 * services, the renderer and the creation task executor, with this plugin itself also returned as
 * a service. RegisterExternalResources binds the access-right category, modification,
 * documentation, user management and report storage interfaces to their remote service names.
 */
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.services;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.documentation;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.report.interfaces;
using welvanix.technologies.report.services;
using welvanix.technologies.report.tasks;
using static welvanix.core.framework.extensions.ServicesExtension;

namespace welvanix.technologies.report.plugins
{
    public sealed class ReportTaskEnginePlugin : Service, ITaskEnginePlugin
    {
        #region Implemented Interfaces

        #region ITaskEnginePlugin

        public int InitializationRank
        {
            get { return 0; }
        }

        public Service[] GetPluginServices(List<welvanix.core.framework.interfaces.services.IFeature> services)
        {
            // Returning this registers the plugin object itself, which derives from Service, next
            // to the newly created service instances.
            return
            [
                this,
                new ReportDataProviderRegistryService(),
                new ModificationActionsReportDataProviderService(),
                new ResourceAccessControlListsReportDataProviderService(),
                new ResourceAccountAccessRightsReportDataProviderService(),
                new AccountAccessibleResourcesReportDataProviderService(),
                new CompareResourcesReportDataProviderService(),
                new ReportRendererService(),
                new ReportCreationTaskExecutorService()
            ];
        }

        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            IRpcExternalReferenceRegistration rpcReferenceRegistration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true);

            rpcReferenceRegistration.RegisterExternalFeatureReference<IAccessRightCategoryStorage>("welvanix.technologies.accessRightCategoryStorage");
            rpcReferenceRegistration.RegisterExternalFeatureReference<IModificationStorage>("welvanix.modify.modificationStorage");
            rpcReferenceRegistration.RegisterExternalFeatureReference<IDocumentationReadStorage>("welvanix.technologies.documentationReadStorage");
            rpcReferenceRegistration.RegisterExternalFeatureReference<IDocumentationWriteStorage>("welvanix.technologies.documentationWriteStorage");
            rpcReferenceRegistration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.userManagement.IUserManagementStorage>("welvanix.userManagement.userStorage");
            // This name equals ReportServiceNames.ReportStorageServiceName, so the two must be
            // kept in step.
            rpcReferenceRegistration.RegisterExternalFeatureReference<IReportStorage>("welvanix.storages.reports");
        }

        #endregion

        #endregion
    }
}
