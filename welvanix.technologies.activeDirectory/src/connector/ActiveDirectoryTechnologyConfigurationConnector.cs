using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.activeDirectory.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.activeDirectory.connector
{
    public class ActiveDirectoryTechnologyConfigurationConnector : ITechnologyConfigurationConnector
    {
        public bool ValidateUri(string uri)
        {
            return !string.IsNullOrEmpty(uri) && (
                uri.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)
                || uri.StartsWith("OU=", StringComparison.OrdinalIgnoreCase));
        }

        public bool AreUrisEqual(string uri1, string uri2)
        {
            if (uri1 == null && uri2 == null)
                return true;

            if (uri1 == null || uri2 == null)
                return false;

            uri1 = uri1.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? uri1.Substring(7) : uri1;
            uri2 = uri2.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? uri2.Substring(7) : uri2;
            return uri1.Equals(uri2, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsChildUri(string parentUri, string childUri)
        {
            // Both paths are cut after the last '/', so the LDAP:// prefix and a server name drop
            // and a bare name is used whole; a null argument throws.
            return parentUri.Equals(childUri, StringComparison.OrdinalIgnoreCase) || childUri.Substring(childUri.LastIndexOf('/') + 1).EndsWith("," + parentUri.Substring(parentUri.LastIndexOf('/') + 1), StringComparison.OrdinalIgnoreCase);
        }

        public string GetRelativeUri(string uri, string rootUri)
        {
            // An empty root returns an empty string before validation, so uri is not checked in
            // that case.
            if (string.IsNullOrEmpty(rootUri))
                return string.Empty;

            if (!ValidateUri(uri))
                throw new ArgumentException(nameof(rootUri));

            if (!ValidateUri(rootUri))
                throw new ArgumentException(nameof(rootUri));

            uri = uri.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? uri.Substring(7) : uri;
            rootUri = rootUri.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? rootUri.Substring(7) : rootUri;

            if (!uri.Equals(rootUri, StringComparison.InvariantCultureIgnoreCase) && uri.EndsWith("," + rootUri, StringComparison.OrdinalIgnoreCase))
                return uri.Substring(0, uri.Length - rootUri.Length - 1);

            return string.Empty;
        }

        public string CombineUri(string rootUri, string relativeUri)
        {
            if (!ValidateUri(rootUri))
                throw new ArgumentException(nameof(rootUri));

            if (string.IsNullOrEmpty(relativeUri))
                return rootUri;

            return "LDAP://" + relativeUri.Trim(',') + "," + (rootUri.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? rootUri.Substring(7) : rootUri);
        }

        public bool IsReadOnlyUri(string uri, AccessControlListData acl)
        {
            // The ACL is not consulted; no URI is treated as read-only.
            return false;
        }

        public bool AllowMultipleEntryPoints()
        {
            return false;
        }

        public int[] GetAccountObjectTypes()
        {
            // A new array is returned on each call, so a caller can change it without affecting
            // later calls.
            return new int[]
            {
                536871424,
                536871168,
                536871936,
                536879104
            };
        }

        public virtual AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource)
        {
            List<AccountReferenceData> result = new List<AccountReferenceData>();

            IActiveDirectory activeDirectory = serviceManager.GetFeature<IActiveDirectory>(true, false);
            string fullQualifiedDomainName = scanResource.Uri.GetFullQualifiedDomainNameFromLdapPath();

            result.Add(new AccountReferenceData
            {
                Id = fullQualifiedDomainName,
                Type = 0
            });

            // The type 4 reference is rebuilt from the domain name rather than copied from
            // scanResource.Uri.
            string domainUri = fullQualifiedDomainName.GetLdapPathFromFullQualifiedDomainName();

            result.Add(new AccountReferenceData
            {
                Id = domainUri,
                Type = 4
            });

            // The SID and NetBIOS lookups sit in separate try blocks, so a failure of either is
            // logged and drops only that one reference.
            try
            {
                string domainSid = activeDirectory.GetLdapPathSid(domainUri);
                result.Add(new AccountReferenceData
                {
                    Id = domainSid,
                    Type = 1
                });
            }
            catch (Exception exception)
            {
                serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true, false)?.Error(GetType().Name, "Error while getting domain SID: " + exception.Message);
            }

            try
            {
                string domainNetBiosName = serviceManager.GetFeature<welvanix.core.framework.interfaces.environment.IDomainNameTranslation>(true, false).GetNetBiosDomainName(fullQualifiedDomainName);

                result.Add(new AccountReferenceData
                {
                    Id = domainNetBiosName,
                    Type = 0
                });
            }
            catch (Exception exception)
            {
                serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true, false)?.Error(GetType().Name, "Error while getting domain NetBIOS name: " + exception.Message);
            }

            // Drops references whose Id came back null or empty, e.g. an empty NetBIOS name.
            return result.Where(ar => !string.IsNullOrEmpty(ar.Id)).ToArray();
        }

        public SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter)
        {
            return parameter;
        }

        public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter)
        {
            // A configured pattern is kept; otherwise this default applies. In it only dc, cn and
            // sn are anchored to match whole names, and the other alternatives match anywhere in a
            // name, e.g. "member" also matches "memberOf".
            parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern = String.IsNullOrEmpty(parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern) ? "^dc$|^cn$|^sn$|extensionAttribute2|extensionAttribute6|givenName|displayName|description|distinguishedName|groupType|mail|memberOf|member|sAMAccountName|objectClass|objectSid|objectGUID|primaryGroupID|userAccountControl|pwdLastSet|lastLogonTimestamp|accountExpires|Interactive|streetAddress|telephoneNumber|postalCode|physicalDeliveryOfficeName|employeeNumber|employeeId" : parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern;
            return parameter;
        }

        public string GetRootUri(string fullQualifiedDomainName)
        {
            return "LDAP://DC=" + string.Join(",DC=", fullQualifiedDomainName.Split('.').Select(part => part.Replace(",", "\\,").Replace("+", "\\+").Replace("\"", "\\\"").Replace("\\", "\\\\").Replace("<", "\\<").Replace(">", "\\>").Replace(";", "\\;").Replace("=", "\\=").Replace("/", "\\/")));
        }

        public string GetSystemName(ServiceManager serviceManager, string uri)
        {
            return uri.GetFullQualifiedDomainNameFromLdapPath();
        }
    }
}
