/*
 * Defines the entry program for a process named "Logging", built on MainProgram with no plugin
 * type. Main creates a default instance and hands control to the inherited Main, and
 * GetInternalServices supplies the list of features that process runs with: four framework service
 * clusters, then system health and control services, local logger services, an exchange-names
 * service, a bus-receiving service and a ProgramService.
 */
using welvanix.core.framework;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.logging;
using welvanix.core.framework.services.logging.local;
using welvanix.core.framework.services.logging.local.console;
using welvanix.core.framework.services.logging.local.eventLog;
using welvanix.core.framework.services.logging.local.file;
using welvanix.core.framework.services.logging.remote;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.system;
using System.Collections.Generic;

namespace welvanix.core.services.logging
{
    public class Program : MainProgram<INoPlugin>
    {
        /// <summary>
        /// The id is appended to the name, so an instanceId of 3 gives "Logging 3".
        /// </summary>
        public Program(int instanceId) : base("Logging " + instanceId) {}
        public Program() : base("Logging") { }

        public static void Main(string[] args)
        {
            // The command-line args are not forwarded; both arguments of the inherited Main are
            // null.
            new Program().Main(null, null);
        }

        protected override List<IFeature> GetInternalServices()
        {
            // A new list is built on each call, with the cluster entries first and the individual
            // services after them in the order shown.
            var result = new List<IFeature>();
            result.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            result.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            result.AddRange(FrameworkServiceClusters.CommunicationServices);
            result.AddRange(FrameworkServiceClusters.TimeServices);

            result.Add(new SystemHealthClientService(16));
            result.Add(new SystemControlService(16));

            result.Add(new LocalLoggerService());
            result.Add(new FileLoggerService());
            result.Add(new ConsoleLoggerService());
            result.Add(new EventLogLoggerService());
            result.Add(new LoggingExchangeNamesService());

            result.Add(new BusReceivingLoggingService());
            result.Add(new ProgramService(true));

            return result;
        }
    }
}
