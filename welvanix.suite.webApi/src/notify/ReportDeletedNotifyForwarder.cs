/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as reportDeleted.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ReportDeletedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.reports.reportsDeleted";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // All connected clients receive the call, so every open client sees the same Guid
            // regardless of who triggered it.
            hub.Clients.All.reportDeleted(notifyData);
        }
    }
}
