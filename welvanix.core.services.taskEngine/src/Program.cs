/*
 * Sets up and starts the task engine process as a MainProgram hosting ITaskEnginePlugin plugins.
 * Main builds the program through its private constructor and passes a callback that loads
 * connector test data into the services. GetInternalServices supplies the features the program
 * hosts: framework service clusters, health and control services, and the task engine's own
 * services. RegisterExternalResources runs the base registration, then binds five storage
 * interfaces to named external features reached over RPC.
 */
using welvanix.core.framework;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.program;

using welvanix.core.framework.services.security.impersonation;
using welvanix.core.framework.services.security.tokenPrivileges;
using welvanix.core.framework.services.system;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.suite.core.extensions;

namespace welvanix.core.services.taskEngine
{
    public sealed class Program : MainProgram<ITaskEnginePlugin>
    {
        #region CONSTRUCTION

        /// <summary>
        /// Used only by Main and fixes the application name; the service manager is left to the
        /// base class.
        /// </summary>
        private Program() : base("Task Engine")
        {

        }

        /// <summary>
        /// Hands an existing ServiceManager and name straight to the base without adding anything.
        /// </summary>
        public Program(string applicationName, ServiceManager serviceManager)
            : base(applicationName, serviceManager)
        {
        }

        #endregion

        #region MAIN

        public static void Main(string[] args)
        {
            Program program = new Program();
            // The connectors' test data (--testActiveDirectoryData and the like) replaces the
            // services of the scans run here; the files are read before the file system turns
            // into the in-memory one of the file-system test data.
            program.Main(null, services =>
            {
                // The four loaders run in the order written, and each gets the same services
                // object from the callback.
                program.LoadActiveDirectoryTestData(services);
                program.LoadMicrosoft365TestData(services);
                program.LoadFileSystemTestData(services);
                program.LoadLocalAccountsTestData(services);
            });
        }

        #endregion

        #region OVERRIDES

        /// <summary>
        /// A new list is built on every call, and features appear in it in the order they are added
        /// below.
        /// </summary>
        protected override System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> GetInternalServices()
        {
            System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature> services = new System.Collections.Generic.List<welvanix.core.framework.interfaces.services.IFeature>();

            // common services
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);

            // Added after the framework clusters, so those features come before it in the list.
            services.Add(new StorageDependingProgramService());

            // The same value 128 is passed to both this service and SystemControlService below.
            services.Add(new SystemHealthClientService(128));
            // The callback looks up IProgram from the service manager only when it is invoked and
            // then calls InitiateShutdown on it.
            services.Add(new SystemControlService(
                128,
                (serviceManager) => { serviceManager.GetFeature<welvanix.core.framework.interfaces.program.IProgram>(true, false).InitiateShutdown(); }));

            // concrete services
            services.Add(new TaskEngineControllerService());
            services.Add(new TaskExecutorRegistryService());
            services.Add(new ParentProcessService());
            services.Add(new ExpressionEvaluator());
            services.Add(new ClaimCacheService(null));
            services.Add(new ThreadCredentialImpersonationService());
            services.Add(new TokenPrivilegesService());
            services.Add(new ProgramPrivilegesService());

            return services;
        }

        protected override void RegisterExternalResources(ITaskEnginePlugin[] plugins)
        {
            // The base registration for the plugins runs before any of the external references
            // below are added.
            base.RegisterExternalResources(plugins);

            // external references
            ServiceManager.GetFeature<welvanix.core.framework.interfaces.communication.IRpcExternalReferenceRegistration>(true, false)
                .RegisterExternalFeatureReference<welvanix.core.framework.interfaces.tasks.ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");

            ServiceManager.GetFeature<welvanix.core.framework.interfaces.communication.IRpcExternalReferenceRegistration>(true, false)
                .RegisterExternalFeatureReference<welvanix.core.framework.interfaces.tasks.ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");

            ServiceManager.GetFeature<welvanix.core.framework.interfaces.communication.IRpcExternalReferenceRegistration>(true, false)
                .RegisterExternalFeatureReference<welvanix.core.framework.interfaces.security.ICredentialStorage>("welvanix.services.storage.credential");

            ServiceManager.GetFeature<welvanix.core.framework.interfaces.communication.IRpcExternalReferenceRegistration>(true, false)
                .RegisterExternalFeatureReference<welvanix.core.framework.interfaces.claim.IClaimStorage>("welvanix.services.storage.claim");

            // The last of the five references, binding IConfigurationStorage to its named storage
            // feature.
            ServiceManager.GetFeature<welvanix.core.framework.interfaces.communication.IRpcExternalReferenceRegistration>(true, false)
                .RegisterExternalFeatureReference<welvanix.core.framework.interfaces.configuration.IConfigurationStorage>("welvanix.services.storage.configuration");

        }

        #endregion
    }
}
