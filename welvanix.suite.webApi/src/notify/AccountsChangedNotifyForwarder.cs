/*
 * Relays the accounts-changed cache notification and its long payload to every connected SignalR
 * client as accountsChanged.
 */
using Microsoft.AspNet.SignalR;
using welvanix.suite.webApi.services;

namespace welvanix.suite.webApi.notify
{
    public sealed class AccountsChangedNotifyForwarder : NotifyForwarder<long>
    {
        protected override string NotifyMessage => "welvanix.cache.accountsChanged";

        protected override void Forward(Hub hub, long notifyData)
        {
            hub.Clients.All.accountsChanged(notifyData);
        }
    }
}
