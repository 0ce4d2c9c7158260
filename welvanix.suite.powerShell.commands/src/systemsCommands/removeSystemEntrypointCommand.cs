/*
 * Cmdlet that deletes one system entry point by id through a DELETE on systems/entry-points/{id}
 * and writes the boolean result.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Remove, "CaroSystemEntryPoint")]
    [OutputType(typeof(bool))]
    public class RemoveSystemEntrypointCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public int SystemEntryPointId { get; set; } = -1;

        protected override void ProcessRecord()
        {
            // An id of zero or less writes false and returns before any web call, so for example
            // -SystemEntryPointId 0 yields false.
            if (SystemEntryPointId <= 0)
            {
                WriteObject(false);
                return;
            }

            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<bool>(
                string.Format("systems/entry-points/{0}", SystemEntryPointId),
                "DELETE",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            // Otherwise the boolean from the web API is written unchanged.
            WriteObject(result);
        }
    }
}
