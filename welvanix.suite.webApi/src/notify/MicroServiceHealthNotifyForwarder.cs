/*
 * Relays the micro service health change notification and its int payload to every connected
 * SignalR client as microServiceHealthChanged.
 */
using Microsoft.AspNet.SignalR;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi.notify
{
    public sealed class MicroServiceHealthNotifyForwarder : NotifyForwarder<int>
    {
        protected override string NotifyMessage => "welvanix.microServiceHealth.changed";

        protected override void Forward(Hub hub, int notifyData)
        {
            hub.Clients.All.microServiceHealthChanged(notifyData);
        }
    }
}
