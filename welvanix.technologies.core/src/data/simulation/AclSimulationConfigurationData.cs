/*
 * Abstract base for ACL simulation settings: minimum and maximum entries per ACL and four
 * percentages, shared by the domain and file-server configurations.
 */
namespace welvanix.technologies.core.data.simulation
{
    public abstract class AclSimulationConfigurationData
    {
        public int AclMinAceCount { get; set; }
        public int AclMaxAceCount { get; set; }
        public int UnresolvedSidPercentage { get; set; }
        public int DisabledInheritancePercentage { get; set; }
        public int DirectUserPercentage { get; set; }
        public int RandomOwnerPercentage { get; set; }
    }
}
