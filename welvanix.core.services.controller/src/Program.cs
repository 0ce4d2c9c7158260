/*
 * Assembles and starts the controller process, a MainProgram whose plugins are IControllerPlugin.
 * Main builds a default-named instance and runs the inherited Main. GetInternalServices adds the
 * framework service clusters, then single services in a fixed order. It then registers two
 * external storage references on the registration service found in that list, and adds
 * ProgramService last.
 */
using welvanix.core.framework;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.notificationDestinations;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.security.impersonation;
using welvanix.core.framework.services.security.tokenPrivileges;
using welvanix.core.framework.services.system;
using System.Collections.Generic;

namespace welvanix.core.services.controller
{
    public sealed class Program : MainProgram<IControllerPlugin>
    {
        /// <summary>
        /// The instance id is appended to the base name, so an id of 3 yields "Controller 3".
        /// </summary>
        public Program(int instanceId)
            : base("Controller " + instanceId)
        {
        }
        /// <summary>
        /// Parameterless form used by Main, keeping the plain name "Controller".
        /// </summary>
        public Program()
            : base("Controller")
        {
        }

        public static void Main(string[] args)
        {
            // Both arguments of the inherited Main overload are null, and the command-line args
            // are not passed on.
            new Program().Main(null, null);
        }

        /// <summary>
        /// List order is the order in which services are added, and at least one entry depends on
        /// its position next to another.
        /// </summary>
        protected override List<IFeature> GetInternalServices()
        {
            var services = new List<IFeature>();

            //welvanix.core framework
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            // Clusters come first so the single services below can rely on the shared services
            // they hold.
            services.AddRange(FrameworkServiceClusters.ProcessApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);
            services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);

            // Add storage depending program service
            services.Add(new StorageDependingProgramService());

            // Add system health client service
            services.Add(new SystemHealthClientService(8));

            // Add system control service
            services.Add(new SystemControlService(8, null));

            // Add system health manager service. ATTENTION! MUST be directly after the SystemControlService
            services.Add(new SystemHealthManagerService());

            // Add claim cache
            services.Add(new ClaimCacheService(null));

            // Add mail notifier
            services.Add(new MailNotificationDestinationService());

            // Add impersonation service
            services.Add(new ThreadCredentialImpersonationService());

            // Add token privileges service
            services.Add(new TokenPrivilegesService());

            // Add program privileges
            services.Add(new ProgramPrivilegesService());

            // Register storage access for ClaimCacheService
            services.GetService<IRpcExternalReferenceRegistration>(true)
                .RegisterExternalFeatureReference<IClaimStorage>("welvanix.services.storage.claim");
            // GetService is called on the list itself, so the registration service must be among
            // the entries added above.
            services.GetService<IRpcExternalReferenceRegistration>(true)
                .RegisterExternalFeatureReference<IConfigurationStorage>("welvanix.services.storage.configuration");

            // welvanix.core.services
            services.Add(new ProgramService(true));


            // ProgramService is the final entry, added after both storage references are
            // registered.
            return services;
        }
    }
}
