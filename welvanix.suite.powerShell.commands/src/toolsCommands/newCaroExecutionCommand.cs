/*
 * Cmdlet that starts a tool execution. It PUTs the tool ids, name, description and optional
 * collection id, with a configuration object, to tools/execution and gets back the execution's
 * Guid. With -WaitForCompletion it then polls tools/execution/{Guid} about once a second until the
 * state reaches 2 or the time limit passes. If completion was not seen, it writes Guid.Empty
 * instead of the Guid.
 */
using welvanix.core.framework.data.tasks;
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Threading;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands
{
    [Cmdlet(VerbsCommon.New, "CaroExecution")]
    [OutputType(typeof(Guid))]
    public class NewCaroExecutionCommand : SessionCommand
    {
        [Parameter(Mandatory = true, Position = 1,
           ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string[] ToolIds { get; set; }
        [Parameter(Mandatory = true, Position = 2,
            ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public PSObject ToolConfiguration { get; set; }
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter, ]
        public string Description { get; set; } = "Automatic Creation with PS";
        [Parameter(Mandatory = false)]
        public Guid? ToolCollectionId { get; set; }
        [Parameter()]
        public SwitchParameter WaitForCompletion { get; set; } = false;
        /// <summary>
        /// Compared against elapsed seconds, so the default of 2000 allows roughly 33 minutes of
        /// polling.
        /// </summary>
        [Parameter()]
        public int WaitSeconds { get; set; } = 2000;
        protected override void ProcessRecord()
        {
            // The PSObject is converted by ConvertToDynamic and sent in the data slot of the PUT.
            dynamic toolConfiguration = ConvertToDynamic(ToolConfiguration);
            var methodCall = CreateWebApiMethodCall();
            Guid result = methodCall.InvokeResult<Guid>(
                "tools/execution",
                "PUT",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                    ToolIds,
                    Name,
                    Description,
                    ToolCollectionId
                },
                true,
                toolConfiguration,
                CaroSession.SkipCertificateCheck);

            if (WaitForCompletion.IsPresent)
            {
                var s = new Stopwatch();
                s.Start();
                var status = methodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                string.Format("tools/execution/{0}", result),
                "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                false,
                null,
                CaroSession.SkipCertificateCheck);

                // Starts false even when the first GET returned a status. As a result, the loop
                // always runs at least once if WaitSeconds is above zero.
                bool statusAvail = false;
                // Polling continues until a non-null status has been seen, and after that only
                // while the status is non-null with ExecutionState below 2. A null after a seen
                // status ends the loop. For example, states 0, 1, 2 stop after the third poll with
                // the Guid kept.
                while (s.Elapsed.TotalSeconds < WaitSeconds && (!statusAvail || status != null && status.ExecutionState < 2))
                {
                    Thread.Sleep(1000);
                    status = methodCall.InvokeResult<TaskPipelineExecutionStatusData>(
                string.Format("tools/execution/{0}", result),
                "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                false,
                null,
                CaroSession.SkipCertificateCheck);
                    statusAvail |= status != null;

                    // RefreshSession is called with the same methodCall after every poll.
                    RefreshSession(methodCall);
                }
                // A null status counts as state 0. A time-out or a status that disappears
                // therefore writes Guid.Empty instead of the execution id.
                if ((status?.ExecutionState ?? 0) < 2)
                {
                    result = Guid.Empty;
                }
            }
            WriteObject(result);
        }
    }
}
