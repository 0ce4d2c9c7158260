/*
 * Cmdlet that deletes a tool execution, identified by its Guid, through a DELETE on
 * tools/execution/{Id} and writes the boolean result.
 */
using System;
using System.Management.Automation;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.toolsCommands
{
    [Cmdlet(VerbsCommon.Remove, "CaroExecution")]
    [OutputType(typeof(bool))]
    public class DeleteExecutionCommand : SessionCommand
    {
        /// <summary>
        /// The value binds from the pipeline directly or by property name. A Guid from
        /// New-CaroExecution can therefore be piped in, and each piped item gets its own
        /// ProcessRecord call.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1,
         ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public Guid ToolCollectionId { get; set; }
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<bool>(
                string.Format("tools/execution/{0}", ToolCollectionId),
                "DELETE",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);

        }
    }
}
