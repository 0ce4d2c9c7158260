/*
 * Cmdlet that sends a GET to the credentials endpoint of the web API for the credential that
 * matches a user reference, and writes the returned integer to the pipeline.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;

namespace welvanix.suite.powerShell.commands.credentialsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroCredentials")]
    [OutputType(typeof(int))]
    public class GetCredentialCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public string UserReferenceId { get; set; }
        [Parameter(Mandatory = true)]
        public int UserReferenceType { get; set; }
        [Parameter(Mandatory = true)]
        public string UserReferenceClaim { get; set; }
        
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // The current CaroSession's session id travels with the three mandatory user reference
            // values. The int from InvokeResult is written unchanged, with no check of its value.
            var result = methodCall.InvokeResult<int>(
                "credentials",
                "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                    UserReferenceId,
                    UserReferenceType,
                    UserReferenceClaim
                },
                true,
                null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }

    }
}
