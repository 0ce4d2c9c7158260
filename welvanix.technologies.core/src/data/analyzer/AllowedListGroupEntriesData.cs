/*
 * Pairs an array of account references with a single UntilLevel number.
 */
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AllowedListGroupEntriesData
    {
        public AccountReferenceData[] AllowedListGroupAccountReferences { get; set; }
        public int UntilLevel { get; set; }
    }
}
