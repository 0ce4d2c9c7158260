/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as modificationDeleted.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ModificationDeletedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.modifications.modificationsDeleted";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // The dynamic Clients.All call is not checked by the compiler, so a typo here fails
            // only when clients get no handler call.
            hub.Clients.All.modificationDeleted(notifyData);
        }
    }
}
