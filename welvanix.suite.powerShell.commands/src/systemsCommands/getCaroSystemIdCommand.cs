/*
 * Cmdlet that reads one system by id with a GET on systems/{SystemId} and writes the SystemData
 * the web API returns.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroSystemId")]
    [OutputType(typeof(SystemData))]
    public class GetCaroSystemIdCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public int SystemId { get; set; } = -1;

        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // The parameter is mandatory and no range check is made, so any int the user gives,
            // including 0, is put into the path.
            var result = methodCall.InvokeResult<SystemData>(
                string.Format("systems/{0}", SystemId),
                "GET",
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
