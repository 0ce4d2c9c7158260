/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as reportCreated.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class ReportCreatedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.reports.reportsCreated";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // SignalR serializes the Guid for clients; the method name is bound dynamically and
            // must match the client handler exactly.
            hub.Clients.All.reportCreated(notifyData);
        }
    }
}
