/*
 * Suite plugin for the web API host. It adds six services to the list, named for technology and
 * suite language strings, tool analysis results, the suite API, resource config and the account
 * cache. Once the ServiceManager exists, it binds the suite and technology interfaces to named
 * remote features through the RPC registration feature. Unlike the core plugin, it registers no
 * notify forwarders and does not read the list it is given.
 */
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.services;
using welvanix.suite.core.services;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi.plugins
{
    public sealed class SuiteWebApiPluginService : Service, IWebApiPlugin
    {
        /// <summary>
        /// Same rank as CoreWebApiPluginService. Global.asax runs the plugins in the order of its
        /// array, with core first.
        /// </summary>
        public int InitializationRank => 100;
        
        public Service[] GetPluginServices(System.Collections.Generic.List<IFeature> services)
        {
            // Builds new instances on each call, so every manager that getServiceManager assembles
            // gets its own set.
            return new welvanix.core.framework.services.Service[]
            {
                new welvanix.technologies.core.services.localization.TechnologyLanguageStringResourceService(),
                new welvanix.suite.core.services.SuiteLanguageStringResourceService(),
                new welvanix.suite.core.services.ToolAnalysisResultsService(),
                new welvanix.suite.core.services.SuiteApiService(),
                new welvanix.technologies.core.services.config.ResourceConfigService(),
                new welvanix.technologies.core.services.accounts.AccountCacheService(),
            };
        }
        
        public void RegisterExternalResources(ServiceManager serviceManager)
        {
            // Each call below maps one interface type to its remote feature name.
            IRpcExternalReferenceRegistration registration = serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true);

            // License storage, system storage and task pipeline storage.
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.licenses.ILicenseStorage>("welvanix.services.storage.license");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.configuration.ISystemStorage>("welvanix.technologies.systemStorage");
            registration.RegisterExternalFeatureReference<welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline");
            // Analysis results have separate read and write interfaces, each under its own name.
            // They are followed by the analyzer information registry and the access right category
            // storage.
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.analysis.IAnalysisResultReadStorage>("welvanix.analyzer.analysisReadStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.analysis.IAnalysisResultWriteStorage>("welvanix.analyzer.analysisWriteStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.analysis.IAnalyzerInformationRegistry>("welvanix.technologies.analyzerInformationRegistry");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.IAccessRightCategoryStorage>("welvanix.technologies.accessRightCategoryStorage");
            // Tool controller and tool manager from the suite core interfaces.
            registration.RegisterExternalFeatureReference<suite.core.interfaces.IToolController>("welvanix.suite.toolController");
            registration.RegisterExternalFeatureReference<suite.core.interfaces.IToolManager>("welvanix.suite.toolManager");
            // Modification storage and the modification manager.
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.modification.IModificationStorage>("welvanix.modify.modificationStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.modification.IModificationManager>("welvanix.modify.modificationPreparation");
            // Report storage, followed by the documentation read storage, the account, resource
            // scan and resource storages, and the technology storage.
            registration.RegisterExternalFeatureReference<technologies.report.interfaces.IReportStorage>("welvanix.storages.reports");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.documentation.IDocumentationReadStorage>("welvanix.technologies.documentationReadStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.accounts.IAccountStorage>("welvanix.analyzer.accountCacheStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.scan.IResourceScanStorage>("welvanix.resource.scanStorage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.scan.IResourceStorage>("welvanix.resource.storage");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.technology.ITechnologyStorage>("welvanix.technologies.technologyStorage");
            // Report information and controller, the claims resource config and the review system
            // storage, and last the admin interface from the m365 namespace.
            registration.RegisterExternalFeatureReference<technologies.report.interfaces.IReportInformation>("welvanix.reports.information");
            registration.RegisterExternalFeatureReference<technologies.report.interfaces.IReportController>("welvanix.reports.controller");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.config.IClaimsResourceConfig>("welvanix.technologies.resourceConfig");
            registration.RegisterExternalFeatureReference<technologies.core.interfaces.review.IReviewSystemStorage>("welvanix.technologies.reviewSystemStorage");
            registration.RegisterExternalFeatureReference<technologies.m365.interfaces.IMicrosoft365Admin>("welvanix.m365.admin.service");
        }
    }
}
