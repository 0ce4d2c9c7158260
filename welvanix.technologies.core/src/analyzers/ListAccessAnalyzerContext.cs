/*
 * Holds the per-resource state for list-access analysis. It keeps the configuration, the resource
 * and its result, the children's scan results indexed by Uri, the children's analysis results, and
 * services taken from the service manager. It also has a list for collecting hints and decides
 * from the Uri alone whether the resource is a share.
 */
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.analyzers
{
    sealed class ListAccessAnalyzerContext
    {
        public ListAccessAnalyzerConfigurationData AnalyzerConfiguration { get; }
        public ResourceData Resource { get; }
        public ResourceAnalysisResultData ResourceAnalysisResult { get; }
        public Dictionary<string, ResourceData> ChildDirectScanResults { get; }
        public ResourceAnalysisResultData[] ChildrenAnalysisResults { get; }
        /// <summary>
        /// Starts empty; the constructor adds nothing to it.
        /// </summary>
        public List<AnalyzerHintData> Hints { get; } = new List<AnalyzerHintData>();
        public IAccountCache AccountCache { get; }
        public ILanguageStrings LanguageStrings { get; }
        public IWellKnownAccountDetector WellKnownAccountDetector { get; }
        public bool IsShare { get; }

        public ListAccessAnalyzerContext(ServiceManager serviceManager, ListAccessAnalyzerConfigurationData analyzerConfiguration, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult, ResourceData[] childrenScanResults, ResourceAnalysisResultData[] childrenAnalysisResults)
        {
            AnalyzerConfiguration = analyzerConfiguration;
            Resource = resource;
            ResourceAnalysisResult = resourceAnalysisResult;
            ChildrenAnalysisResults = childrenAnalysisResults;

            AccountCache = serviceManager.GetFeature<IAccountCache>();
            LanguageStrings = serviceManager.GetFeature<ILanguageStrings>();
            WellKnownAccountDetector = serviceManager.GetFeature<IWellKnownAccountDetector>();

            // Keys use the default string comparer, so lookups are exact and case-sensitive.
            // ToDictionary throws if two children share a Uri.
            ChildDirectScanResults = childrenScanResults.ToDictionary(childScanResult => childScanResult.Uri, childScanResult => childScanResult);

            // A share is a Uri with exactly two non-empty backslash-separated parts and no colon.
            // \\server\share splits into server and share and qualifies. \\server\share\dir gives
            // three parts, and C:\data is excluded by its colon.
            IsShare = resource.Uri.Split(new[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries).Length == 2 && !resource.Uri.Contains(":");
        }
    }
}
