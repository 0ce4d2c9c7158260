/*
 * Cmdlet without parameters that sends a GET to scripts/scheduled-execution with the current
 * session id and writes the ScheduledScriptExecutionData array the API returns.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.suite.webApi.data;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.scriptCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroScheduledScriptExecutions")]
    [OutputType(typeof(ScheduledScriptExecutionData[]))]
    public sealed class GetScheduledScriptExecutionsCommand : SessionCommand
    {
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            ScheduledScriptExecutionData[] result;
            result = methodCall.InvokeResult<ScheduledScriptExecutionData[]>(
                "scripts/scheduled-execution",
                "GET",
                new { SessionId = CaroSession.UserToken.Session.SessionId },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            // The array is written as a single pipeline object, not enumerated, so downstream
            // commands receive it as one item.
            WriteObject(result);
        }
    }
}
