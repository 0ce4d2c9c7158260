/*
 * Configures a simulated file server with its names, associated domain and subfolder limits, plus
 * the inherited ACL settings.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.core.data.simulation
{
    public sealed class FileServerSimulationConfigurationData : AclSimulationConfigurationData
    {
        public string FullQualifiedDomainName { get; set; }
        public string NetBiosName { get; set; }
        public string AssociatedDomain { get; set; }
        public int MinSubFolderCount { get; set; }
        /// <summary>
        /// Maximum subfolder count and depth default to 10, while the minimum defaults to 0.
        /// </summary>
        public int MaxSubFolderCount { get; set; } = 10;
        public int MaxSubFolderDepth { get; set; } = 10;
    }
}
