// Stand-in for ASP.NET SignalR 2's hubs (not served): a hub instance is made per connect and
// disconnect; calls on Clients.All reach every connected client of that hub as a server-sent event
// {"H":hub,"M":method,"A":[arguments]} (see HubDispatcher).
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub : IDisposable
    {
        public HubConnectionContext Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected() => Task.FromResult(0);

        public virtual Task OnDisconnected(bool stopCalled) => Task.FromResult(0);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Only ConnectionId is given here, while SignalR's HubCallerContext also exposes the request,
    /// user, headers and query string.
    /// </summary>
    public sealed class HubCallerContext
    {
        public HubCallerContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
    }

    public sealed class HubConnectionContext
    {
        public HubConnectionContext(string hubName)
        {
            All = new ClientProxy(hubName);
        }

        public dynamic All { get; }
    }

    internal sealed class ClientProxy : DynamicObject
    {
        private readonly string hubName;

        public ClientProxy(string hubName)
        {
            this.hubName = hubName;
        }

        /// <summary>
        /// Writes the call to every open stream of the hub before it returns, so the task it hands
        /// back is already complete.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HubDispatcher.Broadcast(hubName, JsonConvert.SerializeObject(new { H = hubName, M = binder.Name, A = args }));
            result = Task.FromResult(0);
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
    }
}
