/*
 * Analyzer settings holding an array of per-resource analyzer configurations.
 */
namespace welvanix.technologies.core.data.analyzer
{
    public sealed class CustomResourceAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public ResourceAnalyzerConfigurationData[] ResourceAnalyzerConfigurations { get; set; }
    }
}
