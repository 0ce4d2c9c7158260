/*
 * Settings for a scan: depth and engine-count limits, name and URI patterns, and flags choosing
 * what to read and report.
 */
namespace welvanix.technologies.core.data.configuration
{
    public sealed class ScanConfigurationData
    {
        public int MaxFullStoringDepth { get; set; }
        public int MaxDifferencesDepth { get; set; }
        public int MaxSiteTaskEngineCount { get; set; }
        public int MaxTaskEngineThreadCount { get; set; }
        /// <summary>
        /// Both patterns are kept as regex source strings, not as compiled Regex objects.
        /// </summary>
        public string PropertyNameRegexPattern { get; set; }
        public string SkipUriRegexPattern { get; set; }
        public bool ReadAccounts { get; set; }
        public bool ReadEntryPoints { get; set; }
        public bool ReadContainerPermissions { get; set; }
        public bool ReadDocumentPermissions { get; set; }
        public bool ReadContainerSize { get; set; }
        public bool ClassifyDocumentContents { get; set; }
        public bool ExtractDocumentKeywords { get; set; }
        public bool AddMaxScanDepthWarning { get; set; }
        public bool AddSkipListWarning { get; set; }
    }
}
