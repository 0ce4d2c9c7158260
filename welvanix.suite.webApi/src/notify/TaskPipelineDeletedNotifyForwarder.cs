/*
 * Pairs a constant message key with a broadcast that sends the Guid payload to every connected
 * SignalR client as taskPipelineDeleted.
 */
using welvanix.suite.webApi.services;

using System;

using Microsoft.AspNet.SignalR;

namespace welvanix.suite.webApi.notify
{
    public sealed class TaskPipelineDeletedNotifyForwarder : NotifyForwarder<Guid>
    {
        protected override string NotifyMessage
        {
            get
            {
                const string Message = "welvanix.taskPipelines.taskPipelineDeleted";
                return Message;
            }
        }

        protected override void Forward(Hub hub, Guid notifyData)
        {
            // The dynamic call resolves taskPipelineDeleted at runtime, so client code must
            // register a handler under exactly this name.
            hub.Clients.All.taskPipelineDeleted(notifyData);
        }
    }
}
