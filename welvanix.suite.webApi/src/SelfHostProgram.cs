using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.ServiceModel;
using System.Reflection;
using System.Threading;
using System.Web.Http;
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
            using (Listen(port))
            {
                Console.WriteLine($"Web API listening on http://127.0.0.1:{port}/api/v1");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                WebApiApplication.GetServiceManager();
                stop.WaitOne();
                WebApiApplication.ShutDownWebApi();
            }
        }

        /// <summary>
        /// Serves the Web API on 127.0.0.1 and the port through HttpListener until the listener is closed: Mono's WCF channel
        /// under HttpSelfHostServer answers each request a second or two late and holds a streamed response (the hub's event
        /// stream) back until it ends.
        /// </summary>
        public static HttpListener Listen(int port)
        {
            var invoker = new HttpMessageInvoker(new HttpServer(CreateConfiguration(port)));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true) { var context = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => serve(invoker, context)); }
                }
                catch (Exception) when (!listener.IsListening)
                {
                    // Closed.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static async void serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            try
            {
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                if (context.Request.HasEntityBody)
                    request.Content = new StreamContent(context.Request.InputStream);
                foreach (string name in context.Request.Headers)
                    if (!request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name)))
                        request.Content?.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
                using (var response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in response.Headers)
                        context.Response.AddHeader(header.Key, string.Join(",", header.Value));
                    if (response.Content != null)
                    {
                        context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                        await response.Content.CopyToAsync(context.Response.OutputStream);
                    }
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away while the answer was written.
                context.Response.Abort();
            }
        }
    }
}
