/*
 * Cmdlet that deletes a system by id through a DELETE on systems/{SystemId} and writes the boolean
 * result.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Remove, "CaroSystemID")]
    [OutputType(typeof(bool))]
    public class RemoveSystemCommand : SessionCommand
    {
        /// <summary>
        /// Not mandatory, so an omitted id keeps the -1 default. The check below then writes false
        /// without calling the web API.
        /// </summary>
        [Parameter]
        public int SystemId { get; set; } = -1;

        protected override void ProcessRecord()
        {
            if (SystemId <= 0)
            {
                WriteObject(false);
                return;
            }

            var methodCall = CreateWebApiMethodCall();
            // The id is sent both in the path and in the request object.
            var result = methodCall.InvokeResult<bool>(
                string.Format("systems/{0}", SystemId),
                "DELETE",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                    SystemId = SystemId
                },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
