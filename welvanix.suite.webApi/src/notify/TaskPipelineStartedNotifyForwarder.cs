/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as taskPipelineStarted.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskPipelineStartedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskPipelines.taskPipelineStarted";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // Clients.All is dynamic; taskPipelineStarted is resolved at runtime and must match
            // the name the client subscribes to.
            hub.Clients.All.taskPipelineStarted(notifyData);
        }
    }
}
