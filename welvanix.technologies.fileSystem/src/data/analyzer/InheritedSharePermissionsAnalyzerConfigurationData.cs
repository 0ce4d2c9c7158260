using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Settings of the inherited share permissions check.
    /// </summary>
    public sealed class InheritedSharePermissionsAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public bool CheckInheritedShareAccessRights { get; set; }
    }
}
