/*
 * Fetches analyser counters for one tool collection by posting a storage query and writing the
 * single counters object the server returns. The query comes from QueryObject when one is given,
 * converted through a JSON round trip into StorageQueryData. Otherwise a constant-true query is
 * built that applies no filter.
 */
using System.Management.Automation;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services.communication;
using welvanix.suite.powerShell.commands.baseCommands;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.suite.powerShell.commands.analysisCommands
{
    [Cmdlet(VerbsCommon.Get, "CaroAnalyserCounters")]
    [OutputType(typeof(ResourceAnalysisResultData[]))]
    public class GetCaroAnalyserCounter : SessionCommand
    {
        [Parameter(Mandatory = false)]
        public PSObject QueryObject { get; set; }

        [Parameter(Mandatory = true)]
        public System.Guid toolCollectionId { get; set; }

        /// <summary>
        /// Method to do the action for GetAnalyserCounterCommand
        /// </summary>
        protected override void ProcessRecord()
        {
            StorageQueryData query;
            if (QueryObject == null)
            {
                // A constant operation whose value is true matches every entry, so leaving out
                // QueryObject requests counters over everything.
                var newQueryAllSafeData = new QueryData
                {
                    Operation = QueryData.ConstantOperation,
                    ConstantValue = true
                };
                query = new StorageQueryData() { Query = newQueryAllSafeData };
            }
            else
            {
                // A QueryObject that cannot be converted does not raise an error record. A message
                // string is written as output instead, and no request is sent.
                try
                {
                    query = ConvertToType<StorageQueryData>(QueryObject);
                }
                catch
                {
                    WriteObject($"Query could not be translated");
                    return;
                }
            }
            // The tool collection id goes into the route, and the query travels as the POST body.
            var result = CreateWebApiMethodCall()
                .InvokeResult<AnalysisQueryCountersData>($"analysis/{toolCollectionId}/counters", WebApiMethodCall.Post, new
                {
                    SessionId = CaroSession.UserToken.Session.SessionId
                }, true, query, CaroSession.SkipCertificateCheck);
            WriteObject(result);
        }
    }
}
