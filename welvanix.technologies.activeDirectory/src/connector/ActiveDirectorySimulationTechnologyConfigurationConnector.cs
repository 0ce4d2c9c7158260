/*
 * Builds the account references for a simulated Active Directory domain from the application's
 * domain simulation configuration. The constructor loads those configurations once, keyed by
 * domain name. GetClaimAccountReferences finds the scan resource's domain in them and returns its
 * fully qualified name, its LDAP path, its SID and its NetBIOS name. A failure reading the SID or
 * the NetBIOS name is logged, and the other references are still returned.
 */
namespace welvanix.technologies.activeDirectory.connector;

using System;
using welvanix.core.framework.constants.security;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using technologies.core.data.configuration;
using technologies.core.data.scanner;
using technologies.core.data.simulation;
using technologies.core.extensions;

public sealed class ActiveDirectorySimulationTechnologyConfigurationConnector : ActiveDirectoryTechnologyConfigurationConnector
{
    /// <summary>
    /// Keyed by the fully qualified domain name taken from a scan resource's LDAP path, and
    /// read-only after construction.
    /// </summary>
    private readonly Dictionary<string, DomainSimulationConfigurationData> domainSimulationConfigurations;

    public ActiveDirectorySimulationTechnologyConfigurationConnector(ServiceManager serviceManager)
    {
        this.domainSimulationConfigurations = serviceManager.GetFeature<IApplicationConfiguration>().GetDomainSimulationConfigurations();
    }

    /// <inheritdoc />
    public override AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource)
    {
        // A domain with no simulation configuration yields no references at all, not only the two
        // derived ones.
        if (!this.domainSimulationConfigurations.TryGetValue(scanResource.Uri.GetFullQualifiedDomainNameFromLdapPath(), out var domainSimulationConfiguration))
        {
            return [];
        }

        var result = new List<AccountReferenceData>();

        var domainName = scanResource.Uri!.GetFullQualifiedDomainNameFromLdapPath();
        result.Add(new AccountReferenceData { Id = domainName, Type = AccountReferenceTypes.NameType });

        var ldapPath = domainName.GetLdapPathFromFullQualifiedDomainName();
        result.Add(new AccountReferenceData { Id = ldapPath, Type = AccountReferenceTypes.PathType });

        // Each configuration property is read in its own try block, so a failure on the SID still
        // lets the NetBIOS name through. Logging is skipped if no logger feature exists.
        try
        {
            var domainSid = domainSimulationConfiguration.DomainSid;
            result.Add(new AccountReferenceData { Id = domainSid, Type = AccountReferenceTypes.SidType });
        }
        catch (Exception ex)
        {
            serviceManager.GetFeature<ILogger>()?.Error(this.GetType().Name, "Error while getting domain SID: " + ex.Message);
        }

        try
        {
            var netBiosDomainName = domainSimulationConfiguration.NetBiosName;
            result.Add(new AccountReferenceData { Id = netBiosDomainName, Type = AccountReferenceTypes.NameType });
        }
        catch (Exception ex)
        {
            serviceManager.GetFeature<ILogger>()?.Error(this.GetType().Name, "Error while getting domain NetBIOS name: " + ex.Message);
        }

        // Drops any reference whose Id is null or empty, such as a blank NetBIOS name in the
        // configuration.
        return result.Where(ar => !string.IsNullOrEmpty(ar.Id)).ToArray();
    }
}
