/*
 * Reports an account scan task's outcome: the references left unprocessed, the count processed and
 * the progress variable name.
 */
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class AccountScanTaskResult
    {
        public AccountReferenceData[] NotProcessedAccountReferences { get; set; }
        public string ProgressVariableName { get; set; }
        public int ProcessedAccountReferenceCount { get; set; }
    }
}
