/*
 * Pairs a constant message key with a broadcast that sends the string payload to every connected
 * SignalR client as taskScheduleChanged.
 */
using welvanix.suite.webApi.services;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskScheduleChangedNotifyForwarder : NotifyForwarder<string>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskSchedules.taskScheduleChanged";
                return Message;
            }
        }

        protected override void Forward(Hub hub, string notifyData)
        {
            // The string goes to every connection unchanged; the dynamic method name is checked
            // only at runtime against client handlers.
            hub.Clients.All.taskScheduleChanged(notifyData);
        }
    }
}
