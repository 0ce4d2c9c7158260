/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as taskPipelineStatusChanged.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskPipelineStatusChangedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskPipelines.taskPipelineStatusChanged";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // Only the Guid is sent, not the new status, so clients that need the status must
            // obtain it separately.
            hub.Clients.All.taskPipelineStatusChanged(notifyData);
        }
    }
}
