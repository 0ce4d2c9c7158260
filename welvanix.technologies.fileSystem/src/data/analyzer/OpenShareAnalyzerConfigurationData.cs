using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Settings of the open share check.
    /// </summary>
    public sealed class OpenShareAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public bool CheckOpenShare { get; set; }
    }
}
