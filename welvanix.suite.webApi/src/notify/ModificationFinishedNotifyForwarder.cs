/*
 * Pairs a constant message key with a broadcast that sends the int payload to every connected
 * SignalR client as modificationFinished.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ModificationFinishedNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.modifications.modificationsFinished";
                return Message;
            }
        }

        protected override void Forward(Hub hub, int notifyData)
        {
            // Every connection receives the same value; no group or caller filtering is applied,
            // because the call goes through All.
            hub.Clients.All.modificationFinished(notifyData);
        }
    }
}
