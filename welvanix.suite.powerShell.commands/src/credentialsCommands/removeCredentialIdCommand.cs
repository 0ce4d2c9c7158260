/*
 * Cmdlet that deletes one credential by id through a DELETE on credentials/{id} and writes the
 * boolean the web API returns.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.credentialsCommands
{
    [Cmdlet(VerbsCommon.Remove, "CaroCredentialId")]
    [OutputType(typeof(bool))]
    public class RemoveCredentialIdCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public int credentialId { get; set; } = -1;

        protected override void ProcessRecord()
        {
            // The id is checked locally. Zero or a negative value writes false and returns before
            // any web call, so for example credentialId 0 never reaches the server.
            if (credentialId <= 0)
            {
                WriteObject(false);
                return;
            }

            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<bool>(
                string.Format("credentials/{0}", credentialId),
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
