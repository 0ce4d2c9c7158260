using System;
using System.Collections.Generic;
using System.Net.Http;
using System.ServiceModel;
using System.Reflection;
using System.Threading;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using Owin;
using welvanix.core.framework;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.services;

namespace welvanix.suite.webApi
{
    /// <summary>
    /// Hosts the Web API without IIS: what Application_Start does (WebApiConfig.Register, the OWIN
    /// Startup with its SignalR hub, the service manager check), on 127.0.0.1 and the port of the
    /// setting "webApi.port". Runs until the process is stopped (Ctrl+C).
    /// </summary>
    public static class SelfHostProgram
    {
        /// <summary>
        /// The controllers are all in this assembly; Web API's scan of every loaded assembly stops
        /// under Mono at RabbitMQ.Client's event source types.
        /// </summary>
        private sealed class ControllerAssemblies : IAssembliesResolver
        {
            public ICollection<Assembly> GetAssemblies() => new[] { typeof(SelfHostProgram).Assembly };
        }

        public static HttpSelfHostConfiguration CreateConfiguration(int port)
        {
            var config = new HttpSelfHostConfiguration($"http://127.0.0.1:{port}") { TransferMode = TransferMode.StreamedResponse };
            var app = new AppBuilder();
            new Startup().Configuration(app);
            foreach (DelegatingHandler handler in app.Middleware)
                config.MessageHandlers.Add(handler);
            config.Services.Replace(typeof(IAssembliesResolver), new ControllerAssemblies());
            WebApiConfig.Register(config);
            return config;
        }

        public static void Main(string[] args)
        {
            // The settings the Web API's service manager reads (application name "webApi", as Global.asax sets it).
            var settings = new ServiceManager(FrameworkServiceClusters.CommonApplicationServices);
            settings.GetFeature<IApplicationInfo>(true).SetApplicationName("webApi");
            settings.RunServices(RunLevel.Configure);
            int port = settings.GetFeature<IApplicationConfiguration>(true).GetValue("webApi.port", 8090);
            using (var server = new HttpSelfHostServer(CreateConfiguration(port)))
            {
                server.OpenAsync().Wait();
                Console.WriteLine($"Web API listening on http://127.0.0.1:{port}/api/v1");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                WebApiApplication.GetServiceManager();
                stop.WaitOne();
                WebApiApplication.ShutDownWebApi();
            }
        }
    }
}
