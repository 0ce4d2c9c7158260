/*
 * Resolves an account reference, given as a type number and an id string, to the claim id the
 * server holds for it, and writes that integer.
 */
using System.Management.Automation;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;

namespace welvanix.suite.powerShell.commands.claimCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroClaimId")]
    [OutputType(typeof(int))]
    public class GetClaimIdCommand : SessionCommand
    {
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public string AccountReferenceId { get; set; }

        /// <summary>
        /// Both reference parts can be bound from pipeline properties, so objects that carry
        /// AccountReferenceId and AccountReferenceType can be piped in directly.
        /// </summary>
        [Parameter(Mandatory = true, Position = 2, ValueFromPipeline = true, ValueFromPipelineByPropertyName = true)]
        public int AccountReferenceType { get; set; }

        /// <summary>
        /// Method to do the action for get claim id command.
        /// </summary>
        protected override void ProcessRecord()
        {
            // The route puts the type before the id; type 1 and id "abc" give claims/ref/1/abc.
            // AccountReferenceId is interpolated into the path as given.
            var data = CreateWebApiMethodCall().InvokeResult<int>($"claims/ref/{AccountReferenceType}/{AccountReferenceId}", WebApiMethodCall.Get, new { SessionId = CaroSession.UserToken.Session.SessionId }, true, null, CaroSession.SkipCertificateCheck);

            WriteObject(data);
        }
    }
}
