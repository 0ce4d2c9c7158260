/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as taskPipelineFinished.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskPipelineFinishedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskPipelines.taskPipelineFinished";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // Every connection receives this call via All; the name is not compiler-checked and
            // must match the client handler.
            hub.Clients.All.taskPipelineFinished(notifyData);
        }
    }
}
