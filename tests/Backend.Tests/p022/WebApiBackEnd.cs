/*
 * Builds three service managers in one process, storage, controller and Web API, each in its own
 * subfolder of a temporary folder. Tests reach the Web API through an in-memory HttpClient and
 * through a loopback port. Every manager is started by start, which writes the storage's test
 * configuration into its folder, adds the plugins' services, registers their external resources,
 * and asserts that RunLevel.Run is reached. Dispose closes the HTTP side and shuts the Web API
 * down, then terminates the controller and the storage and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Web.Http;
using Backend.Tests.p009;
using Backend.Tests.pStub;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using welvanix.core.framework.services.environment;
using welvanix.core.framework.services.notificationDestinations;
using welvanix.core.framework.services.program;
using welvanix.core.framework.services.security.impersonation;
using welvanix.core.framework.services.security.tokenPrivileges;
using welvanix.core.framework.services.system;
using welvanix.core.framework.services.security.credentials;
using welvanix.suite.webApi;
using welvanix.suite.webApi.plugins;
using welvanix.suite.webApi.services;
using Xunit;

namespace Backend.Tests.p022
{
    /// <summary>
    /// The Web API over the back end in one process: the storage service's plugins (the in-memory storage stand-in among them), the controller's plugins
    /// (user management, tools, reports) as MainProgram finds them, and the Web API's service manager as WebApiApplication builds it, all on the in-memory
    /// bus. The API is reached in memory (HttpServer) and, for the cmdlets, over the host's listener on loopback.
    /// </summary>
    [CollectionDefinition(nameof(WebApiBackEnd), DisableParallelization = true)]
    public sealed class WebApiBackEndCollection : ICollectionFixture<WebApiBackEnd>
    {
    }

    public sealed class WebApiBackEnd : IDisposable
    {
        /// <summary>
        /// Folder of the test assembly, where plugins and certificates are looked up.
        /// </summary>
        private static readonly string bin = Path.GetDirectoryName(typeof(WebApiBackEnd).Assembly.Location);
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "webapi-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly ServiceManager storage, controller;
        private readonly HttpListener server;
        /// <summary>
        /// Public so tests can use features of the Web API manager directly, without going through
        /// HTTP.
        /// </summary>
        public readonly ServiceManager WebApi;
        public ServiceManager Storage => storage;
        public readonly HttpClient Client;
        /// <summary>
        /// Loopback port the listener serves on, chosen free at construction.
        /// </summary>
        public readonly int Port;

        public WebApiBackEnd()
        {
            // Started first. Its configuration text is also written into the folder of each
            // manager that start builds.
            storage = StorageServer.Run(Directory.CreateDirectory(Path.Combine(folder, "storage")).FullName);
            controller = run(Path.Combine(folder, "controller"), MainProgram<IControllerPlugin>.FindPlugins(new IFeature[0], bin),
                new SystemHealthManagerService(), new ClaimCacheService(null), new MailNotificationDestinationService(),
                new ThreadCredentialImpersonationService(), new TokenPrivilegesService(), new ProgramPrivilegesService());

            // WebApiApplication's services, less the remote logging.
            var webApi = Directory.CreateDirectory(Path.Combine(folder, "webApi")).FullName;
            Directory.CreateDirectory(Path.Combine(webApi, "certificates"));
            // Certificates 5 and 6 and the password file of 6; WebApiTests encrypt passwords with
            // certificate 6.
            foreach (var file in new[] { "5.cer", "6.pfx", "6.pwd" })
                File.Copy(Path.Combine(bin, "certificates", file), Path.Combine(webApi, "certificates", file));
            var services = new List<IFeature> { new FolderApplicationPath(webApi) };
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);
            // 256 is the component type given to the health client and system control; the
            // system-health test looks for a component of that type.
            services.AddRange(new IFeature[] { new StorageDependingProgramService(), new WebApiProgramService(), new SystemHealthClientService(256),
                new SystemControlService(256, sm => sm.GetFeature<welvanix.core.framework.interfaces.program.IProgram>(true).InitiateShutdown()), new WebApiCallsService(), new NotifyForwarderRegistryService(), new SingletonService() });
            services.RemoveAll(s => s is IKeysProvider);
            services.ReplaceService(typeof(ICredentialManager), new TcpClientCredentialManagerService());
            IWebApiPlugin[] plugins = { new CoreWebApiPluginService(), new SuiteWebApiPluginService() };
            WebApi = start(webApi, services, plugins);
            // Reflection writes the built manager into WebApiApplication's private static
            // serviceManager, so code that reads that field uses this manager. ShutDownWebApi in
            // Dispose ends it.
            typeof(WebApiApplication).GetField("serviceManager", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, WebApi);

            // Port 0 lets the OS pick a free port. The listener is stopped at once so that
            // SelfHostProgram.Listen can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = SelfHostProgram.Listen(Port);
            // Requests go through HttpServer in memory, so no socket is used. The base address
            // only forms the request URIs, while the listener on Port serves callers outside the
            // process.
            Client = new HttpClient(new HttpServer(SelfHostProgram.CreateConfiguration(Port))) { BaseAddress = new Uri($"http://127.0.0.1:{Port}/api/v1/") };
        }

        /// <summary>
        /// Builds a program's manager in folder: application path, then the common, communication
        /// and time clusters, then the program's own services, and hands it to start.
        /// </summary>
        private static ServiceManager run<TPlugin>(string folder, TPlugin[] plugins, params IFeature[] programServices) where TPlugin : IPlugin
        {
            var services = new List<IFeature> { new FolderApplicationPath(Directory.CreateDirectory(folder).FullName) };
            services.AddRange(FrameworkServiceClusters.CommonApplicationServices);
            services.AddRange(FrameworkServiceClusters.CommunicationServices);
            services.AddRange(FrameworkServiceClusters.TimeServices);
            services.AddRange(programServices);
            return start(folder, services, plugins);
        }

        private static ServiceManager start<TPlugin>(string folder, List<IFeature> services, TPlugin[] plugins) where TPlugin : IPlugin
        {
            // Every manager gets the same configuration text as the storage server.
            File.WriteAllText(Path.Combine(folder, "CARO.test.config.json"), StorageServer.Configuration);
            // Each plugin sees the list built so far, including services added by earlier plugins.
            foreach (var plugin in plugins)
                services.AddRange(plugin.GetPluginServices(services));
            var serviceManager = new ServiceManager(services.ToArray());
            // External resources are registered on the built manager before it starts.
            foreach (var plugin in plugins)
                plugin.RegisterExternalResources(serviceManager);
            // On failure the message lists the unhandled log entries, one per line, as level,
            // source and text.
            Assert.True(serviceManager.RunServices(RunLevel.Run), string.Join("\n", serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.IUnhandledLogEntriesCollector>(true).UnhandledLogEntries.Select(e => e.LogLevel + " " + e.Source + ": " + e.Message)));
            return serviceManager;
        }

        public void Dispose()
        {
            // The client and listener close before the Web API shuts down. The controller and
            // storage are then terminated in the reverse order of their start, and only then is
            // the folder deleted.
            Client.Dispose();
            server.Close();
            WebApiApplication.ShutDownWebApi();
            controller.RunServices(RunLevel.Terminate);
            storage.RunServices(RunLevel.Terminate);
            Directory.Delete(folder, true);
        }
    }
}
