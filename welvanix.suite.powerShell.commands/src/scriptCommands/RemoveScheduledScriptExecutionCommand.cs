/*
 * Cmdlet that removes one scheduled script execution, identified by its Guid, through a DELETE on
 * scripts/scheduled-execution/{Id}, and writes the boolean result.
 */
using System;
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.scriptCommands
{
    [Cmdlet(VerbsCommon.Remove, "CaroScheduledScriptExecution")]
    [OutputType(typeof(bool))]
    public class RemoveScheduledScriptExecutionCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public Guid Id { get; set; }

        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // The Guid goes into the path in its default string form. Nothing is checked locally,
            // so Guid.Empty is sent as it is.
            var result = methodCall.InvokeResult<bool>(
                string.Format("scripts/scheduled-execution/{0}", Id),
                "DELETE",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
