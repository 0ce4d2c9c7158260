/*
 * Sets up the suite service process on MainProgram with no plugins. GetInternalServices builds the
 * list of features the base class is given. RegisterExternalResources then maps remote interfaces
 * to service names and publishes the suite API as an RPC feature. Because that override calls the
 * base first and then looks up the registration features from ServiceManager, it relies on those
 * features already being present when it runs.
 */
using System.Collections.Generic;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.system;
using welvanix.suite.core;
using welvanix.suite.core.constants;
using welvanix.suite.core.interfaces;
using welvanix.suite.core.services;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.modification;
using welvanix.technologies.core.interfaces.review;

namespace welvanix.suite.service
{
    /// <summary>
    /// The suite microservice: serves the suite API (welvanix.suite.suiteApi) and the tool analysis
    /// results; the tools themselves run in the controller and task engines.
    /// </summary>
    public sealed class Program : MainProgram<INoPlugin>
    {
        /// <summary>
        /// The instance id is appended to the base name, so instance 2 is named "Suite 2". The
        /// parameterless constructor, which Main uses, passes just "Suite".
        /// </summary>
        public Program(int instanceId) : base("Suite " + instanceId) { }

        public Program() : base("Suite") { }

        public static void Main(string[] args)
        {
            new Program().Main();
        }

        /// <summary>
        /// Builds a new list on each call: first five framework clusters, added with AddRange in a
        /// fixed order, then seven suite services added one by one, with ProgramService last.
        /// </summary>
        protected override List<IFeature> GetInternalServices()
        {
            var services = new List<IFeature>();
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);
            services.Add(new StorageDependingProgramService());
            services.Add(new SystemHealthClientService(SuiteSystemComponents.SuiteService));
            // The control service gets a callback rather than a direct reference. When invoked,
            // the callback resolves IProgram from the service manager it is passed and calls
            // InitiateShutdown, so the control service can start this program's shutdown.
            services.Add(new SystemControlService(SuiteSystemComponents.SuiteService, serviceManager => serviceManager.GetFeature<IProgram>(true, false).InitiateShutdown()));
            services.Add(new SuiteLanguageStringResourceService());
            services.Add(new ToolAnalysisResultsService());
            services.Add(new SuiteApiService());
            services.Add(new ProgramService(true));
            return services;
        }

        protected override void RegisterExternalResources(INoPlugin[] plugins)
        {
            // The base registration runs first, before any of this class's references are added.
            base.RegisterExternalResources(plugins);

            // Each line binds a remote interface to a service name. The tool manager and
            // controller use SuiteServiceNames constants, and the other eight use literal strings
            // that must match the names the remote services use.
            var registration = ServiceManager.GetFeature<IRpcExternalReferenceRegistration>(true, false);
            registration.RegisterExternalFeatureReference<IToolManager>(SuiteServiceNames.ToolManagerServiceName);
            registration.RegisterExternalFeatureReference<IToolController>(SuiteServiceNames.ToolControllerServiceName);
            registration.RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
            registration.RegisterExternalFeatureReference<ITaskPipelineStorage>("welvanix.services.tasks.storage.taskPipeline");
            registration.RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage");
            registration.RegisterExternalFeatureReference<IAccessRightCategoryStorage>("welvanix.technologies.accessRightCategoryStorage");
            registration.RegisterExternalFeatureReference<IAnalyzerInformationRegistry>("welvanix.technologies.analyzerInformationRegistry");
            registration.RegisterExternalFeatureReference<IAnalysisResultReadStorage>("welvanix.analyzer.analysisReadStorage");
            registration.RegisterExternalFeatureReference<IModificationStorage>("welvanix.modify.modificationStorage");
            registration.RegisterExternalFeatureReference<IReviewSystemStorage>("welvanix.technologies.reviewSystemStorage");

            // The lambda defers the ISuiteApi lookup until the RPC layer calls the factory,
            // instead of resolving it while registering.
            ServiceManager.GetFeature<IRpcFeatureRegistration>(true, false)
                .RegisterRpcFeature(SuiteServiceNames.SuiteApiServiceName, () => ServiceManager.GetFeature<ISuiteApi>(true, false), true, false);
        }
    }
}
