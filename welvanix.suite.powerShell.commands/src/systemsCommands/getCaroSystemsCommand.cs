/*
 * Cmdlet without parameters that sends a GET to systems and writes the returned ids as one int
 * array. It makes the same call as Get-CaroAllSystemIds.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroSystems")]
    [OutputType(typeof(int[]))]
    public class GetCaroSystemsCommand : SessionCommand
    {
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<int[]>(
                "systems",
                "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            // The result goes out as one pipeline object, so piping it passes the whole array at
            // once.
            WriteObject(result);

        }
    }
}
