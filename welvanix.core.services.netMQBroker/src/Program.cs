/*
 * Runs a broker process: Main creates the program under the name "NetMQBroker" and hands control
 * to the inherited Main. GetInternalServices supplies the list of features the process is built
 * from.
 */
namespace welvanix.core.services.netMQBroker
{
    using System.Collections.Generic;

    using welvanix.core.framework;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.plugins;
    using welvanix.core.framework.interfaces.security;
    using welvanix.core.framework.interfaces.services;
    using welvanix.core.framework.services.logging.local.file;
    using welvanix.core.framework.services.netMQ;
    using welvanix.core.framework.services.netMQ.broker;
    using welvanix.core.framework.services.program;
    using welvanix.core.framework.services.security.credentials;
    using welvanix.core.framework.services.system;

    public sealed class Program : MainProgram<INoPlugin>
    {
        /// <summary>
        /// Appends the instance id to the name, so an id of 3 gives "NetMQBroker 3"; Main uses the
        /// parameterless constructor instead.
        /// </summary>
        public Program(int instanceId) : base($"NetMQBroker {instanceId}")
        {
        }

        public Program() : base("NetMQBroker")
        {
        }

        public static void Main(string[] args)
        {
            new Program().Main();
        }

        protected override List<IFeature> GetInternalServices()
        {
            List<IFeature> result = new List<IFeature>();

            result.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            result.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            result.AddRange(FrameworkServiceClusters.CommunicationServices);
            result.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
            result.AddRange(FrameworkServiceClusters.TimeServices);

            // This runs after the clusters are added, so it acts on whatever credential manager
            // they contributed and puts an empty one in its place.
            result.ReplaceService(typeof(ICredentialManager), new EmptyCredentialManagerService());

            result.Add(new SystemHealthClientService(2));
            result.Add(new SystemControlService(2));

            // The log name gets the "-broker" suffix and no process id.
            result.Add(new FileLoggerService(appendPid: false, nameExtension: "-broker"));

            // Passing null means no broker instance is supplied from here.
            result.Add(new NetMQBrokerService(netMQBroker: null));

            result.Add(new ProgramService(true));

            return result;
        }
    }
}
