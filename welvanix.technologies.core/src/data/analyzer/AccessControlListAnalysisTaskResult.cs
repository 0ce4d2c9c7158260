/*
 * Settable ACL and object counters, for one task and in total.
 */
namespace welvanix.technologies.core.data.analyzer
{
    public sealed class AccessControlListAnalysisTaskResult
    {
        public int AclCount { get; set; }
        public int ObjectCount { get; set; }
        public int TotalAclCount { get; set; }
        public int TotalObjectCount { get; set; }
    }
}
