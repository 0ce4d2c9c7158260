using welvanix.technologies.core.data.analyzer;
using welvanix.core.framework.data.security;

namespace welvanix.technologies.fileSystem.data.analyzer
{
    /// <summary>
    /// Settings of the restricted modify check: accounts whose modify entries stay as they are.
    /// </summary>
    public sealed class RestrictedModifyAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public AccountReferenceData[] IgnoredAccountReferences { get; set; } = new AccountReferenceData[0];
    }
}
