/*
 * Cmdlet that registers a new system entry point by sending the given SystemEntryPointData with a
 * PUT to systems/entry-points. It writes the int the web API returns.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.New, "CaroSystemEntryPoint")]
    [OutputType(typeof(int))]
    public class AddSystemEntryPointsCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public SystemEntryPointData SystemEntryPoint { get; set; }
        
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // Uses the same path as Set-CaroSystemEntryPoint. Here the verb is PUT and the result
            // is an int, where that command uses POST and gets a bool.
            var result = methodCall.InvokeResult<int>(
                "systems/entry-points",
                "PUT",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                },
                true, SystemEntryPoint,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
