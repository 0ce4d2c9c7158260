/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as taskPipelineScheduled.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskPipelineScheduledNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskPipelines.taskPipelineScheduled";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // The method name is bound dynamically at runtime, so a mismatch with the client
            // handler produces no compile error.
            hub.Clients.All.taskPipelineScheduled(notifyData);
        }
    }
}
