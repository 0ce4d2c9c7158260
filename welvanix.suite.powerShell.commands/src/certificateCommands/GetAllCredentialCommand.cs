/*
 * Fetches the login credentials the server returns for the current session and writes them to the
 * pipeline.
 */
using System.Management.Automation;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.certificateCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAllCredentials")]
    [OutputType(typeof(LoginCredentialData[]))]
    public class GetAllCredentialCommand : SessionCommand
    {
        /// <summary>
        /// Method to do the action for get all credentials command.
        /// </summary>
        protected override void ProcessRecord()
        {
            // A GET on credentials/all carries only the session id and sends no body.
            var data = CreateWebApiMethodCall()
                .InvokeResult<LoginCredentialData[]>("credentials/all", WebApiMethodCall.Get,
                    new { SessionId = CaroSession.UserToken.Session.SessionId }, true, null, CaroSession.SkipCertificateCheck);

            // The array is written as a single object rather than item by item.
            WriteObject(data);
        }
    }
}
