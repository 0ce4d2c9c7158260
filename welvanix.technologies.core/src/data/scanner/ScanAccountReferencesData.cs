/*
 * Groups account references under the credential id they belong to.
 */
using welvanix.core.framework.data.security;

namespace welvanix.technologies.core.data.scanner
{
    public sealed class ScanAccountReferencesData
    {
        public int CredentialId { get; set; }
        public AccountReferenceData[] AccountReferences { get; set; }
    }
}
