using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    /// <summary>
    /// Updates an existing entry point through a POST with the full data object as the body.
    /// </summary>
    [Cmdlet(VerbsCommon.Set, "CaroSystemEntryPoint")]
    [OutputType(typeof(bool))]
    public class SetCaroSystemEntryPointsCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public SystemEntryPointData SystemEntryPoint { get; set; }

        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<bool>(
                "systems/entry-points",
                "POST",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId,
                },
                true, SystemEntryPoint,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
