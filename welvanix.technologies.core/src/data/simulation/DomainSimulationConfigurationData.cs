/*
 * Configures a simulated domain with its names and SID, user and group counts, group nesting
 * depth, member count range and recursion count, plus the inherited ACL settings.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data.simulation
{
    public sealed class DomainSimulationConfigurationData : AclSimulationConfigurationData
    {
        public string FullQualifiedDomainName { get; set; }
        public string NetBiosName { get; set; }
        public string DomainSid { get; set; }
        public int UserCount { get; set; }
        public int GroupCount { get; set; }
        public int GroupMaxDepth { get; set; }
        public int GroupMinMemberCount { get; set; }
        public int GroupMaxMemberCount { get; set; }
        public int GroupRecursionCount { get; set; }
    }
}
