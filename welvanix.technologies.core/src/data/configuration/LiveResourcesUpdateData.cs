/*
 * Pairs a credential id with an array of resources.
 */
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.core.data.configuration
{
    public sealed class LiveResourcesUpdateData
    {
        public int CredentialId { get; set; }
        public ResourceData[] Resources { get; set; }
    }
}
