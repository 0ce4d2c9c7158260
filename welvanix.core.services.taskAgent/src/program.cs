/*
 * Hosts the task agent as a framework main program without plugins. Main starts a default-named
 * instance. GetInternalServices builds the list of features it runs, and Diagnostic.UseProcesses
 * decides which task engine management service goes into that list. RegisterExternalResources runs
 * the base registration, then adds RPC references to two remote storage features.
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
using welvanix.core.framework.services.tasks.taskAgent;
using welvanix.core.framework.services.tasks.taskEngine;

namespace welvanix.core.services.taskAgent
{
    #region class: Program
    public sealed class Program : MainProgram<INoPlugin>
    {
        /// <summary>
        /// The instance id is appended to the name, so id 3 gives "Task Agent 3"; the parameterless
        /// constructor uses the bare name.
        /// </summary>
        public Program(int instanceId) : base(string.Concat("Task Agent ", instanceId)) { }

        public Program() : base("Task Agent") { }

        public static void Main(string[] args)
        {
            // Starts the default-named instance, passing null for both arguments of the base Main.
            new Program().Main(null, null);
        }

        protected override List<IFeature> GetInternalServices()
        {
            List<IFeature> result = new List<IFeature>();

            result.AddRange(FrameworkServiceClusters.CommonApplicationServices);

            result.AddRange(FrameworkServiceClusters.ProcessApplicationServices);

            ///> communication cluster.
            result.AddRange(FrameworkServiceClusters.CommunicationServices);

            result.AddRange(FrameworkServiceClusters.RemoteLoggingServices);

            result.AddRange(FrameworkServiceClusters.TimeServices);

            result.Add(new StorageDependingProgramService());

            ///> Communication Heartbeat
            result.Add(new SystemHealthClientService(64));
            // When the control service invokes this callback, the program feature is fetched from
            // the service manager and asked to start shutting down.
            result.Add(new SystemControlService(64, (serviceManager) => { serviceManager.GetFeature<IProgram>(true, false).InitiateShutdown(); }));

            // Without process mode, the engine is managed by a service-manager service whose
            // callback does nothing; otherwise a process management service is added.
            if (!Diagnostic.UseProcesses)
            {
                result.Add(new TaskEngineServiceManagerManagementService((serviceManager, agentServiceManager) => { }));
            }
            else
            {
                result.Add(new TaskEngineProcessManagementService());
            }

            ///> Task Agent Service
            result.Add(new TaskAgentService());

            return result;
        }

        protected override void RegisterExternalResources(INoPlugin[] plugins)
        {
            // Base registration runs first; then each storage interface is bound to a remote
            // feature reference by its name.
            base.RegisterExternalResources(plugins);

            ServiceManager.GetFeature<IRpcExternalReferenceRegistration>(true, false).RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
            ServiceManager.GetFeature<IRpcExternalReferenceRegistration>(true, false).RegisterExternalFeatureReference<welvanix.core.framework.interfaces.configuration.IConfigurationStorage>("welvanix.services.storage.configuration");
        }
    }
    #endregion
}
