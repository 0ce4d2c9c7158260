/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as modificationChanged.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ModificationChangedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.modifications.modificationsChanged";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // Clients.All is dynamic, so this method name is bound only at runtime and must match
            // the client-side handler exactly.
            hub.Clients.All.modificationChanged(notifyData);
        }
    }
}
