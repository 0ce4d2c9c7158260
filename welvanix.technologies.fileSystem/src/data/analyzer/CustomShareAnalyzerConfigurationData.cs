using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Settings of the custom share check.
    /// </summary>
    public sealed class CustomShareAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public bool CheckCustomShareExistence { get; set; }
    }
}
