/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as modificationModifyActionsChanged.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ModificationModifyActionsChangedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.modifications.modifyActionsChanged";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // The client method name is resolved at runtime through the dynamic proxy and must
            // match the name the browser code subscribes to.
            hub.Clients.All.modificationModifyActionsChanged(notifyData);
        }
    }
}
