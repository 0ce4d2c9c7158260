using welvanix.technologies.core.data.analyzer;

namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Settings of the share full control check: which well-known accounts count, and whether group membership counts too.
    /// </summary>
    public sealed class EveryoneShareFullControlAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public bool CheckEveryoneShareFullAccess { get; set; }
        public bool CheckAuthenticatedUsersShareFullAccess { get; set; }
        public bool CheckDomainUsersShareFullAccess { get; set; }
        public bool CheckIndirectAccess { get; set; }
    }
}
