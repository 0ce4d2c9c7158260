/*
 * Hosts the web API inside the ASP.NET application and keeps one shared ServiceManager running
 * behind it. Application_Start configures Web API and starts a timer. Each timer tick, and each
 * call to GetServiceManager, goes through getServiceManager. That method reuses the manager while
 * it is at RunLevel.Run; otherwise it shuts the manager down and builds a new one. The timer and
 * the manager are the shared static state, and they are only touched under the Access lock.
 * ShutDownWebApi and Application_End tear the manager down, and after ShutDownWebApi the timer
 * stays disabled until GetServiceManager enables it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Web;
using System.Web.Http;
using welvanix.core.framework;
using welvanix.core.framework.constants.logging;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.program;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.threads;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.security.credentials;
using welvanix.suite.core.services;
using welvanix.suite.webApi.plugins;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi
{
    public class WebApiApplication : HttpApplication
    {
        /// <summary>
        /// Guards both static fields. Monitor locks are reentrant, so the nested locks taken by
        /// initializeCheckTimer and ShutDownWebApi from inside other locked methods do not
        /// deadlock.
        /// </summary>
        private static readonly object Access = new object();
        /// <summary>
        /// This auto-resetting timer polls getServiceManager every 1000 ms while no manager is
        /// running and every 10000 ms once one is.
        /// </summary>
        private static System.Timers.Timer instanceCheckTimer = null;
        private static ServiceManager serviceManager = null;
        
        protected void Application_Start()
        {
            lock (Access)
            {
                // Routes, CORS and message handlers come from WebApiConfig.Register.
                // EnsureInitialized completes the configuration before the first request is
                // handled.
                GlobalConfiguration.Configure(WebApiConfig.Register);
                GlobalConfiguration.Configuration.EnsureInitialized();
                initializeCheckTimer();
                // The first tick, after about a second, builds the manager, so requests can arrive
                // before one exists; GetServiceManager covers that case by retrying.
                instanceCheckTimer.Start();
            }
        }

        private static void initializeCheckTimer()
        {
            lock (Access)
            {
                // The timer is created only once, so Application_Start and GetServiceManager can
                // both call this in either order.
                if (instanceCheckTimer == null)
                {
                    instanceCheckTimer = new System.Timers.Timer() {AutoReset = true, Interval = 1000};
                    instanceCheckTimer.Elapsed += checkForExistingServiceManager;
                }
            }
        }

        private static void checkForExistingServiceManager(object sender, ElapsedEventArgs e)
        {
            lock (Access)
            {
                // Elapsed can still be raised on a pool thread after the timer was stopped or
                // disabled, and such late ticks are dropped here.
                if (instanceCheckTimer == null || !instanceCheckTimer.Enabled)
                {
                    return;
                }

                // Disabling the timer during the check keeps ticks from piling up while a manager
                // is being built. Re-enabling it at the end restarts the countdown with the new
                // interval.
                instanceCheckTimer.Enabled = false;
                try
                {
                    ServiceManager serviceManager = getServiceManager();
                    // A running manager slows polling to 10 seconds, while a failed start retries
                    // after 1 second.
                    instanceCheckTimer.Interval = serviceManager != null ? 10000 : 1000;
                }
                catch
                {
                    // getServiceManager catches its own errors, so this only covers anything left
                    // over and keeps the 1 second retry rate.
                    instanceCheckTimer.Interval = 1000;
                }

                instanceCheckTimer.Enabled = true;
            }
        }

        public static void ShutDownWebApi()
        {
            lock (Access)
            {
                if (instanceCheckTimer != null)
                {
                    // Disabling the timer first stops it from rebuilding the manager during
                    // shutdown. It stays disabled until GetServiceManager enables it again.
                    instanceCheckTimer.Enabled = false;
                }

                try
                {
                    serviceManager?.RunServices(RunLevel.Shutdown);
                }
                catch
                {
                    // just to ensure that the ServiceManager was destroyed
                }

                // Clearing the field makes the next getServiceManager call build a fresh manager.
                // ShutDownWebApi is also started on its own thread by
                // WebApiProgramService.InitiateShutdown.
                serviceManager = null;
            }
        }

        /// <summary>
        /// Callers must hold Access. Returns the cached manager while it is at RunLevel.Run;
        /// otherwise the stale one is shut down and a new one is assembled and started, and null is
        /// returned if that fails.
        /// </summary>
        private static ServiceManager getServiceManager()
        {
            if (serviceManager?.CurrentRunLevel == RunLevel.Run)
            {
                return serviceManager;
            }
            
            try
            {
                serviceManager?.RunServices(RunLevel.Shutdown);
            }
            catch
            {
                // just to ensure that the ServiceManager was destroyed
            }
            
            try
            {
                // Order matters here. NotifyForwarderRegistryService must be in the list before
                // the plugins run, because CoreWebApiPluginService looks it up there to register
                // its forwarders.
                List<welvanix.core.framework.interfaces.services.IFeature> services = new List<welvanix.core.framework.interfaces.services.IFeature>();
                services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
                services.AddRange(FrameworkServiceClusters.CommunicationServices);
                services.AddRange(FrameworkServiceClusters.TimeServices);
                services.AddRange(FrameworkServiceClusters.RemoteLoggingServices);
                services.Add(new StorageDependingProgramService());
                services.Add(new WebApiProgramService());
                services.Add(new welvanix.core.framework.services.system.SystemHealthClientService(256));
                // When the control service is told to shut down, it resolves the IProgram feature
                // of the manager and calls InitiateShutdown on it.
                services.Add(new welvanix.core.framework.services.system.SystemControlService(256, (sm) =>
                {
                    IProgram program = sm.GetFeature<IProgram>(true);
                    program.InitiateShutdown();
                }));
                services.Add(new WebApiCallsService());
                services.Add(new NotifyForwarderRegistryService());
                services.Add(new SingletonService());
                // Before any plugin sees the list, every IKeysProvider is removed and the
                // ICredentialManager entry is swapped for the TCP client variant.
                services.RemoveAll(s => s is welvanix.core.framework.interfaces.security.IKeysProvider);
                services.ReplaceService(typeof(welvanix.core.framework.interfaces.security.ICredentialManager), new TcpClientCredentialManagerService());
                IWebApiPlugin[] plugins =
                {
                    new CoreWebApiPluginService(),
                    new SuiteWebApiPluginService()
                };
                // Each plugin receives the list as grown so far, so the suite plugin also sees the
                // services the core plugin added.
                foreach (IWebApiPlugin plugin in plugins)
                {
                    services.AddRange(plugin.GetPluginServices(services));
                }

                serviceManager = new ServiceManager(services.ToArray()) {Name = "WebApi"};
                // External references need the constructed manager, so they are registered after
                // construction and before the services are run.
                foreach (IWebApiPlugin plugin in plugins)
                {
                    plugin.RegisterExternalResources(serviceManager);
                }

                IApplicationInfo applicationInfo = serviceManager.GetFeature<IApplicationInfo>(true);
                applicationInfo.SetApplicationName("webApi");

                // A failed start is logged to the IIS diagnostic file and leaves the field null,
                // so the next tick or caller tries again.
                if (!serviceManager.RunServices(RunLevel.Run))
                {
                    IisDiagnostic.LogMessage(LogLevel.Error, "WebApiApplication.GetServiceManager(): The initialization of one ServiceManager instance failed!");
                    serviceManager = null;
                }
            }
            catch (Exception e)
            {
                // Any exception while assembling or starting is logged the same way and also
                // leaves no manager.
                IisDiagnostic.LogMessage(LogLevel.Error, $"WebApiApplication.GetServiceManager(): Error while creating ServiceManager instance -> {e}");
                serviceManager = null;
            }

            return serviceManager;
        }

        /// <summary>
        /// This is the public entry point. It retries getServiceManager every 500 ms for up to
        /// about 10 seconds while holding Access, so timer ticks wait in the meantime, and it
        /// returns null if no manager reached RunLevel.Run in that time. Enabling the timer
        /// afterwards also starts it when Application_Start has not run.
        /// </summary>
        public static ServiceManager GetServiceManager()
        {
            lock (Access)
            {
                initializeCheckTimer();
            
                Stopwatch stopwatch = Stopwatch.StartNew();
                ServiceManager serviceManager = null;
                while (serviceManager == null && stopwatch.ElapsedMilliseconds <= 10000)
                {
                    serviceManager = getServiceManager();
                    if (serviceManager == null)
                    {
                        Thread.Sleep(500);
                    }
                }

                instanceCheckTimer.Enabled = true;
                return serviceManager;
            }
        }

        protected void Application_End()
        {
            lock (Access)
            {
                // The handler is detached and the timer stopped before the shutdown, so no tick
                // can build a new manager during teardown.
                instanceCheckTimer.Elapsed -= checkForExistingServiceManager;
                instanceCheckTimer.Stop();
                ShutDownWebApi();
                instanceCheckTimer.Dispose();
                instanceCheckTimer = null;
            }
        }
    }
}
