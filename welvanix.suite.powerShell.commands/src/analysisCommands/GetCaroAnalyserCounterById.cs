/*
 * Fetches analyser counters for one tool collection, optionally limited to given analyzer ids. It
 * builds either a match-all constant query or a value-in-list query on AnalysisAnalyzerId, wraps
 * it in StorageQueryData and posts it to the same counters route as GetCaroAnalyserCounter. It
 * writes the single result object.
 */
using System.Management.Automation;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.suite.powerShell.commands.analysisCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAnalyserCountersById")]
    [OutputType(typeof(ResourceAnalysisResultData[]))]
    public class GetCaroAnalyserCounterById : SessionCommand
    {
        [Parameter(Mandatory = false)]
        public string[] Values { get; set; }

        [Parameter(Mandatory = true)]
        public System.Guid toolCollectionId { get; set; }

        /// <summary>
        /// Method to do the action for GetAnalyserCounterCommand
        /// </summary>
        protected override void ProcessRecord()
        {
            StorageQueryData query;
            // Only a null Values selects the match-all query. An empty array still takes the list
            // branch.
            if (Values == null)
            {
                var newQueryAllSafeData = new QueryData
                {
                    Operation = QueryData.ConstantOperation,
                    ConstantValue = true
                };
                query = new StorageQueryData() { Query = newQueryAllSafeData };
            }
            else
            {
                // Example: -Values 'a','b' produces a ValueInList query with Name
                // AnalysisAnalyzerId and Values ['a','b'], so only counters for those two analyzer
                // ids are requested.
                var newQueryAllSafeData = new QueryData
                {
                    Operation = QueryData.ValueInListOperation,
                    ConstantValue = true,
                    Name = "AnalysisAnalyzerId",
                    Values = Values
                };
                query = new StorageQueryData() { Query = newQueryAllSafeData };
            }

            // The route and body layout match the unfiltered counter command; only the query
            // content differs.
            var result = CreateWebApiMethodCall()
            .InvokeResult<AnalysisQueryCountersData>($"analysis/{toolCollectionId}/counters", WebApiMethodCall.Post, new
            {
                SessionId = CaroSession.UserToken.Session.SessionId
            }, true, query, CaroSession.SkipCertificateCheck);
            WriteObject(result);
        }
    }
}
