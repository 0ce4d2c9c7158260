/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as systemHealthChanged.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class SystemHealthChangedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.systemHealth.changed";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // The int is passed through unchanged; because Clients.All is dynamic, the name
            // systemHealthChanged is checked only at runtime.
            hub.Clients.All.systemHealthChanged(notifyData);
        }
    }
}
