/*
 * Associates a technology id with a claim id and the claim's short name and fully qualified domain
 * name.
 */
using welvanix.core.framework.attributes;
using System.Security.AccessControl;

namespace welvanix.technologies.core.data
{
    [PocoClass]
    public sealed class TechnologyClaimData
    {
        public int TechnologyId { get; set; }
        public int ClaimId { get; set; }
        public string ClaimShortName { get; set; }
        public string ClaimFullQualifiedDomainName { get; set; }
    }
}
