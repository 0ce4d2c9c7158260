/*
 * Cmdlet that queries system entry points by POSTing the StorageQuery held by its
 * StorageQueryCommand base to systems/entry-points/query. It writes the returned
 * SystemEntryPointData array.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Select, "CaroSystemEntryPoints")]
    [OutputType(typeof(SystemEntryPointData[]))]
    public class SelectSystemEntryPointsCommand : StorageQueryCommand
    {
        protected override void ProcessRecord()
        {
            var methodCall = CreateWebApiMethodCall();
            // StorageQuery goes in the argument slot that other commands use for their data
            // object. It is not checked for null before sending.
            var result = methodCall.InvokeResult<SystemEntryPointData[]>(
                "systems/entry-points/query",
                "POST", new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                }, true,
                StorageQuery,
                CaroSession.SkipCertificateCheck);

            WriteObject(result);
        }
    }
}
