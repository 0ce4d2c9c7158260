/*
 * Cmdlet that reads one system entry point by id through a GET on systems/entry-points/{id} and
 * writes the SystemEntryPointData.
 */
using welvanix.suite.powerShell.commands.baseCommands;
using System.Management.Automation;
using welvanix.technologies.core.data.configuration;

namespace welvanix.suite.powerShell.commands.systemsCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroSystemEntryPoint")]
    public class GetCaroEntryPointsCommand : SessionCommand
    {
        /// <summary>
        /// Optional with a default of -1, so omitting it falls into the check below.
        /// </summary>
        [Parameter(Mandatory = false)]
        public int SystemEntryPointId { get; set; } = -1;

        protected override void ProcessRecord()
        {
            // For an id of zero or less, the command writes a text message instead of a data
            // object and makes no web call. Callers can therefore receive either output type.
            if (SystemEntryPointId <= 0)
            {
                WriteObject("SystemEntrypoint not found");
                return;
            }

            var methodCall = CreateWebApiMethodCall();
            var result = methodCall.InvokeResult<SystemEntryPointData>(
                string.Format("systems/entry-points/{0}", SystemEntryPointId),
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
