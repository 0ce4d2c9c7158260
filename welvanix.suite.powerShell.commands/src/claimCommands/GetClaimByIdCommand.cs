/*
 * Looks up one claim by its numeric id and writes the returned claim data.
 */
using System.Management.Automation;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.claimCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroClaim")]
    [OutputType(typeof(ClaimData))]
    public class GetClaimByIdCommand : SessionCommand
    {
        /// <summary>
        /// Because the id is accepted from the pipeline, a stream of ids runs ProcessRecord once
        /// per id, and each run issues its own request.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public int ClaimId { get; set; }

        /// <summary>
        /// Method to do the action for get claim by id command.
        /// </summary>
        protected override void ProcessRecord()
        {
            // The id is placed in the route itself; for example, ClaimId 7 requests claims/id/7.
            var data = CreateWebApiMethodCall().InvokeResult<ClaimData>($"claims/id/{ClaimId}", WebApiMethodCall.Get, new {SessionId = CaroSession.UserToken.Session.SessionId}, true, null, CaroSession.SkipCertificateCheck);

            WriteObject(data);
        }
    }
}
