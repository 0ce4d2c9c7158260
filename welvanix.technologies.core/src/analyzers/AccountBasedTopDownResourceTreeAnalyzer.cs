/*
 * Base for top-down resource analyzers that keeps one shared account cache per scan. On each
 * resource it fetches the IAccountCache feature if it has none yet, then empties the cache
 * whenever the resource's ScanId differs from the last one seen, so cached accounts do not carry
 * over between scans. The base analysis itself returns null.
 */
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.services.analysis;

namespace welvanix.technologies.core.analyzers
{
    public abstract class AccountBasedTopDownResourceTreeAnalyzer<TAnalyzerConfigurationData> : TopDownResourceTreeAnalyzer<TAnalyzerConfigurationData>
    {
        /// <summary>
        /// Starts at -1, so the first resource clears the cache unless its ScanId is also -1.
        /// </summary>
        int lastScanId = -1;

        protected IAccountCache AccountCache { get; private set; }

        protected AccountBasedTopDownResourceTreeAnalyzer()
        {
        }

        protected override AnalyzerResultData AnalyzeTopDownResource(ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration, ResourceData parentResource, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult)
        {
            // Fetched once and then kept for the analyzer's lifetime.
            AccountCache = AccountCache ?? serviceManager.GetFeature<IAccountCache>();

            if(lastScanId != resource.ScanId)
            {
                lastScanId = resource.ScanId;

                AccountCache.Clear();
            }
            
            return null;
        }
    }
}
