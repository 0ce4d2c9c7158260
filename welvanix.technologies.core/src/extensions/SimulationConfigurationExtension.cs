/*
 * Builds the simulation settings from the application configuration: one dictionary of directory
 * domains and one of file servers. Each is keyed by fully qualified domain name and filled from
 * the child sections under its configuration path. Entries that lack required names are skipped,
 * numeric settings fall back to built-in defaults, and both kinds then get the same ACL settings
 * through a shared helper that writes onto the entry it is given. The returned dictionaries are
 * new on each call.
 */
namespace welvanix.technologies.core.extensions
{
    using System.Collections.Generic;

    using welvanix.core.framework.interfaces.configuration;

    using welvanix.technologies.core.data.simulation;

    /// <summary>
    /// Provides methods to work with simulation configuration extension.
    /// </summary>
    public static class SimulationConfigurationExtension
    {
        /// <summary>
        /// Loads <see cref="DomainSimulationConfigurationData"/> from the application configuration.
        /// </summary>
        public static Dictionary<string, DomainSimulationConfigurationData> GetDomainSimulationConfigurations(this IApplicationConfiguration applicationConfiguration)
        {
            var domainSimulationConfigurations = new Dictionary<string, DomainSimulationConfigurationData>();

            // Each child name becomes part of the key path. For example, the child "lab" is read
            // through keys such as "simulation.activeDirectory.lab.netBiosName".
            foreach (var configName in applicationConfiguration.GetValuePathChildrenNames("simulation.activeDirectory"))
            {
                var fullQualifiedDomainName = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".fullQualifiedDomainName", string.Empty);
                var netBiosName = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".netBiosName", string.Empty);
                var domainSid = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".domainSid", string.Empty);
                // All three of FQDN, NetBIOS name and domain SID must be non-empty, or else the
                // whole child is skipped without any error.
                if (!string.IsNullOrEmpty(fullQualifiedDomainName)
                    && !string.IsNullOrEmpty(netBiosName)
                    && !string.IsNullOrEmpty(domainSid))
                {
                    // The defaults are 100 users, 100 groups, a maximum group depth of 20, no
                    // group recursion, and between 0 and 20 members per group.
                    var simulation = new DomainSimulationConfigurationData()
                    {
                        FullQualifiedDomainName = fullQualifiedDomainName,
                        NetBiosName = netBiosName,
                        DomainSid = domainSid,
                        UserCount = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".userCount", 100),
                        GroupCount = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".groupCount", 100),
                        GroupMaxDepth = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".groupMaxDepth", 20),
                        GroupRecursionCount = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".groupRecursionCount", 0),
                        GroupMinMemberCount = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".groupMinMemberCount", 0),
                        GroupMaxMemberCount = applicationConfiguration.GetValue("simulation.activeDirectory." + configName + ".groupMaxMemberCount", 20)
                    };
                    // This runs after construction and fills the ACL fields of the new entry in
                    // place, which works because the entry is accepted as an
                    // AclSimulationConfigurationData.
                    getAclSimulationConfiguration(applicationConfiguration, "simulation.activeDirectory." + configName, simulation);
                    // Assigning through the indexer means two children with the same FQDN do not
                    // throw; the later child replaces the earlier one.
                    domainSimulationConfigurations[fullQualifiedDomainName] = simulation;
                }
            }

            return domainSimulationConfigurations;
        }

        /// <summary>
        /// Loads <see cref="FileServerSimulationConfigurationData"/> from the application configuration.
        /// </summary>
        public static Dictionary<string, FileServerSimulationConfigurationData> GetFileServerSimulationConfigurations(this IApplicationConfiguration applicationConfiguration)
        {
            var fileServerSimulationConfigurations = new Dictionary<string, FileServerSimulationConfigurationData>();

            foreach (var configName in applicationConfiguration.GetValuePathChildrenNames("simulation.fileSystem"))
            {
                var fullQualifiedDomainName = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".fullQualifiedDomainName", string.Empty);
                var netBiosName = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".netBiosName", string.Empty);
                var associatedDomain = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".associatedDomain", string.Empty);
                // The associated domain is optional and may stay empty; only FQDN and NetBIOS name
                // are required.
                if (!string.IsNullOrEmpty(fullQualifiedDomainName)
                    && !string.IsNullOrEmpty(netBiosName))
                {
                    // The defaults are 0 to 20 subfolders per folder and a maximum depth of 10.
                    var simulation = new FileServerSimulationConfigurationData()
                    {
                        FullQualifiedDomainName = fullQualifiedDomainName,
                        NetBiosName = netBiosName,
                        AssociatedDomain = associatedDomain,
                        MinSubFolderCount = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".minSubFolderCount", 0),
                        MaxSubFolderCount = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".maxSubFolderCount", 20),
                        MaxSubFolderDepth = applicationConfiguration.GetValue("simulation.fileSystem." + configName + ".maxSubFolderDepth", 10),
                    };
                    getAclSimulationConfiguration(applicationConfiguration, "simulation.fileSystem." + configName, simulation);
                    // As with domains, a later child with the same FQDN overwrites an earlier one.
                    fileServerSimulationConfigurations[fullQualifiedDomainName] = simulation;
                }
            }

            return fileServerSimulationConfigurations;
        }

        /// <summary>
        /// configRoot is the child's path without a trailing dot, and ".acls." is appended to it
        /// for each key. The defaults are 2 to 20 ACEs per ACL and 1 for each percentage.
        /// </summary>
        private static void getAclSimulationConfiguration(IApplicationConfiguration applicationConfiguration,
            string configRoot, AclSimulationConfigurationData aclSimulationConfiguration)
        {
            aclSimulationConfiguration.AclMinAceCount = applicationConfiguration.GetValue(configRoot + ".acls.minAceCount", 2);
            aclSimulationConfiguration.AclMaxAceCount = applicationConfiguration.GetValue(configRoot + ".acls.maxAceCount", 20);
            aclSimulationConfiguration.UnresolvedSidPercentage = applicationConfiguration.GetValue(configRoot + ".acls.unresolvedSidPercentage", 1);
            aclSimulationConfiguration.DisabledInheritancePercentage = applicationConfiguration.GetValue(configRoot + ".acls.disabledInheritancePercentage", 1);
            aclSimulationConfiguration.DirectUserPercentage = applicationConfiguration.GetValue(configRoot + ".acls.directUserPercentage", 1);
            aclSimulationConfiguration.RandomOwnerPercentage = applicationConfiguration.GetValue(configRoot + ".acls.randomOwnerPercentage", 1);
        }
    }
}
