/*
 * Retrieves analysis result objects for one tool collection by posting a caller-supplied query.
 * Unlike the counter commands, the query is not converted to a typed class. QueryObject becomes a
 * generic JSON object and is sent as it stands, so its shape must already match what the objects
 * route expects.
 */
using System.Management.Automation;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.suite.powerShell.commands.analysisCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAnalyserResults")]
    [OutputType(typeof(ResourceAnalysisResultData[]))]
    public class GetCaroAnalyserResultsCommand : SessionCommand
    {
        
        [Parameter(Mandatory = true)]
        public PSObject QueryObject { get; set; }
        
        [Parameter(Mandatory = true)]
        public System.Guid toolCollectionId { get; set; }

        [Parameter(Mandatory = false)]
        public int Page { get; set; }

        [Parameter(Mandatory = false)]
        public System.Guid Sorting { get; set; }

        /// <summary>
        /// Method to do the action for GetAnalyserResultsCommand
        /// </summary>
        protected override void ProcessRecord()
        {
            
            var callStorage = CreateWebApiMethodCall();

            // The JSON round trip turns the PowerShell object graph into plain JSON values that
            // can be serialised as the request body.
            dynamic query = ConvertToDynamic(QueryObject);

            ResourceAnalysisResultData[] toolCollectionSpecificData = callStorage
            .InvokeResult<ResourceAnalysisResultData[]>($"analysis/{toolCollectionId}/objects", WebApiMethodCall.Post, new
            {
                SessionId = CaroSession.UserToken.Session.SessionId
            }, true, query, CaroSession.SkipCertificateCheck);

            // The result array is written as one pipeline object, not enumerated item by item.
            WriteObject(toolCollectionSpecificData);
        }
    }
}
