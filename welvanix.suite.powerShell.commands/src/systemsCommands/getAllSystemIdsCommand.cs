/*
 * Cmdlet without parameters that sends a GET to the systems endpoint with the session id and
 * writes the returned system ids as one int array.
 */
using System.Management.Automation;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAllSystemIds")]
    [OutputType(typeof(int[]))]
    public class GetAllSystemIdsCommand : SessionCommand
    {
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            int[] result;
            result = methodCall.InvokeResult<int[]>("systems", "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                }, true, null,
                CaroSession.SkipCertificateCheck);

            // The array is written as one pipeline object rather than one id per item.
            WriteObject(result);
        }
    }
}
