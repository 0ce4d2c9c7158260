/*
 * Analyzer settings made of account reference arrays, an allowed-list group entry, a property name
 * and a flag. Unset arrays stay null.
 */
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data.analyzer
{
    public sealed class ListAccessAnalyzerConfigurationData : AnalyzerConfigurationData
    {
        public AccountReferenceData[] BlackListAccountReferences { get; set; }
        public AccountReferenceData[] ExcludedAccountReferences { get; set; }
        public AllowedListGroupEntriesData AllowedListGroupEntries { get; set; }
        public string GroupUriPropertyName { get; set; }
        public bool RemoveDenyListGroup { get; set; }
    }
}
