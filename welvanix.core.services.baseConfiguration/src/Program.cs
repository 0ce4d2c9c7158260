using welvanix.core.framework;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.system;
using System.Collections.Generic;

namespace welvanix.core.services.baseConfiguration
{
    /// <summary>
    /// Main Program
    /// </summary>
    public sealed class Program : MainProgram<IBaseConfigurationPlugin>
    {
        /// <summary>
        /// Constructor Added for Multiple Instances
        /// </summary>
        /// <param name="instanceId"></param>
        public Program(int instanceId) : base(string.Concat("BaseConfiguration ", instanceId)) { }

        /// <summary>
        /// Constructor
        /// </summary>
        public Program() : base("BaseConfiguration") { }

        /// <summary>
        /// Begin!
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // Starts the unnumbered instance, and args are not passed on. The numbered form builds
            // its name by concatenation, so new Program(2) would be named "BaseConfiguration 2".
            new Program().Main();
        }

        /// <summary>
        /// Return the Internal Services
        /// </summary>
        /// <returns>List of IFeature</returns>
        protected override List<IFeature> GetInternalServices()
        {
            List<IFeature> x = new();

            //Add the Framework
            x.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            // AddRange appends each cluster in turn, so the returned list keeps the clusters in
            // the order written here.
            x.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            x.AddRange(FrameworkServiceClusters.CommunicationServices);
            x.AddRange(FrameworkServiceClusters.TimeServices);
            x.AddRange(FrameworkServiceClusters.RemoteLoggingServices);

            //Add the System Health Service so we can see who is up
            x.Add(new SystemHealthClientService(4));
            // Health reporting and remote control are both given the Communications initialization
            // level.
            x.Add(new SystemControlService(4));

            x.Add(new ProgramService(true));

            return x;
        }
    }
}
