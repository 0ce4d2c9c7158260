/*
 * Sets up the storage program on the MainProgram base typed to IStoragePlugin: the constructors
 * pass a name to the base, Main starts an instance through the inherited Main, and the
 * GetInternalServices override builds the list of framework services the program hosts.
 */
using System.Collections.Generic;
using welvanix.core.framework;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.maintenance;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.system;
using welvanix.core.framework.services.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;

namespace welvanix.core.services.storage
{
    public sealed class Program : MainProgram<IStoragePlugin>
    {
        /// <summary>
        /// The instance id is appended to the name, so an id of 2 yields "Storage 2".
        /// </summary>
        public Program(int instanceId) : base("Storage " + instanceId)
        {
        }
        
        public Program() : base("Storage")
        {
        }
        
        /// <summary>
        /// The entry point ignores args and always uses the parameterless constructor, so the
        /// process runs under the plain name "Storage".
        /// </summary>
        public static void Main(string[] args)
        {
            new Program().Main();
        }
        
        /// <summary>
        /// Returns a new list on each call, filled first with five framework service clusters and
        /// then with single services.
        /// </summary>
        protected override List<IFeature> GetInternalServices()
        {
            List<IFeature> internalServices = new List<IFeature>();
            
            internalServices.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            internalServices.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            internalServices.AddRange(FrameworkServiceClusters.CommunicationServices);
            internalServices.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
            internalServices.AddRange(FrameworkServiceClusters.TimeServices);

            internalServices.Add(new SystemHealthClientService(32));
            
            // The control service gets a callback that looks up the IProgram feature from the
            // service manager it is handed and asks it to shut down.
            internalServices.Add(new SystemControlService(32, serviceManager => serviceManager.GetFeature<IProgram>().InitiateShutdown()));
            internalServices.Add(new MaintenanceService());
            internalServices.Add(new TaskWorkflowRegistryService());
            internalServices.Add(new TaskEventHandlerRegistryService());
            
            internalServices.Add(new ProgramService(true));
            return internalServices;
        }
    }
}
