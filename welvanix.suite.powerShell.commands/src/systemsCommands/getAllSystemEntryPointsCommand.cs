/*
 * Cmdlet that fetches the entry points of one system with a GET on systems/{SystemId}/entry-points
 * and writes them as a SystemEntryPointData array.
 */
using System.Management.Automation;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAllSystemEntryPoint")]
    [OutputType(typeof(object))]
    public class GetAllSystemEntryPointsCommand : SessionCommand
    {
        [Parameter(Mandatory = true)]
        public int SystemId { get; set; }
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            SystemEntryPointData[] result;
            // SystemId is not checked locally. A value of 0 or below is still formatted into the
            // path, for example systems/0/entry-points, and whatever comes back is written.
            result = methodCall.InvokeResult<SystemEntryPointData[]>(string.Format("systems/{0}/entry-points", SystemId), "GET",
                new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                }, true, null,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
