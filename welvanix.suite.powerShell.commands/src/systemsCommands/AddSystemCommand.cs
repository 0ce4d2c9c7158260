/*
 * Cmdlet that creates a system from a name and a URI by sending a PUT to the systems endpoint with
 * the current session id. It then writes the SystemData the web API returns.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.New, "CaroSystem")]
    [OutputType(typeof(SystemData[]))]
    public class AddSystemCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public string Name { get; set; }
        [Parameter(Mandatory = true)]
        public string Uri { get; set; }
        
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // Name and Uri go into the request object exactly as given. This command does no
            // validation of its own.
            var result = methodCall.InvokeResult<SystemData>(
                "systems",
                "PUT",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                    Name = Name,
                    Uri = Uri
                },
                true, null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
