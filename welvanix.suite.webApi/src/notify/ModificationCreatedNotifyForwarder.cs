/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as modificationCreated.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ModificationCreatedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.modifications.modificationsCreated";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // The client method name (singular) and the key above (plural) are separate strings,
            // so renaming one does not change the other.
            hub.Clients.All.modificationCreated(notifyData);
        }
    }
}
