// Stand-in for SignalR's hub endpoint: GET <host>/signalr/connect?hub=<name> keeps an event stream
// (text/event-stream) open; its first event, sent once the hub's OnConnected is done, is
// {"C":connectionId}, then every client call of the hub follows. A comment line every 10 seconds
// finds closed connections.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public sealed class HubDispatcher : DelegatingHandler
    {
        private static readonly ConcurrentDictionary<string, Connection> Connections = new ConcurrentDictionary<string, Connection>();

        internal static void Broadcast(string hubName, string message)
        {
            foreach (var connection in Connections.Values.Where(c => c.HubName == hubName).ToArray())
                connection.Send("data: " + message + "\n\n");
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only GET on /signalr/connect is served, and anything else goes to the next handler.
            // SignalR's negotiate, start, send and abort requests have no counterpart here, so
            // clients can receive calls but cannot invoke hub methods.
            if (request.Method != HttpMethod.Get || !request.RequestUri.AbsolutePath.TrimEnd('/').EndsWith("/signalr/connect", StringComparison.OrdinalIgnoreCase))
                return base.SendAsync(request, cancellationToken);
            // Each connection joins one hub, named by a plain hub query value. SignalR clients
            // instead send a JSON list of hubs in connectionData.
            string name = request.GetQueryNameValuePairs().FirstOrDefault(p => p.Key == "hub").Value;
            Type hubType = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(Hub).Assembly.GetName().Name)).SelectMany(a => a.GetTypes())
                .FirstOrDefault(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract && string.Equals(hubName(t), name, StringComparison.OrdinalIgnoreCase));
            if (hubType == null)
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new EventStreamContent(hubType, hubName(hubType)) });
        }

        private static string hubName(Type hubType) => hubType.GetCustomAttributes(typeof(HubNameAttribute), true).OfType<HubNameAttribute>().FirstOrDefault()?.HubName ?? hubType.Name;

        private static Task invokeHub(Type hubType, string hubName, string connectionId, Func<Hub, Task> call)
        {
            var hub = (Hub)Activator.CreateInstance(hubType);
            hub.Context = new HubCallerContext(connectionId);
            hub.Clients = new HubConnectionContext(hubName);
            return call(hub);
        }

        private sealed class Connection
        {
            private readonly Stream stream;
            public readonly TaskCompletionSource<bool> Closed = new TaskCompletionSource<bool>();

            public Connection(string hubName, Stream stream)
            {
                HubName = hubName;
                this.stream = stream;
            }

            public string HubName { get; }

            public void Send(string text)
            {
                try
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    lock (this)
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    }
                }
                catch (Exception)
                {
                    Closed.TrySetResult(true);
                }
            }
        }

        private sealed class EventStreamContent : HttpContent
        {
            private readonly Type hubType;
            private readonly string hubName;

            public EventStreamContent(Type hubType, string hubName)
            {
                this.hubType = hubType;
                this.hubName = hubName;
                Headers.ContentType = new MediaTypeHeaderValue("text/event-stream");
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                string connectionId = Guid.NewGuid().ToString();
                var connection = new Connection(hubName, stream);
                await invokeHub(hubType, hubName, connectionId, hub => hub.OnConnected());
                Connections[connectionId] = connection;
                connection.Send("data: " + JsonConvert.SerializeObject(new { C = connectionId }) + "\n\n");
                while (await Task.WhenAny(connection.Closed.Task, Task.Delay(10000)) != connection.Closed.Task)
                    connection.Send(":\n\n");
                Connections.TryRemove(connectionId, out _);
                // stopCalled is false every time, whereas SignalR passes true when the client
                // stopped the connection itself.
                await invokeHub(hubType, hubName, connectionId, hub => hub.OnDisconnected(false));
            }

            protected override bool TryComputeLength(out long length)
            {
                length = -1;
                return false;
            }
        }
    }
}

namespace Owin
{
    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder builder) => builder.Use(new HubDispatcher());
    }
}
