using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.delegates;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>A technology configuration connector instance is used to get and modify technology specific resource and account data.</summary>
    public sealed class WindowsLocalAccountTechnologyConfigurationConnector : ITechnologyConfigurationConnector
    {
        public bool ValidateUri(string uri)
        {
            // A valid URI starts with "/" and has at least one non-empty segment, so a bare "/" is
            // rejected.
            return uri.StartsWith("/", StringComparison.Ordinal) && uri.Split(WindowsLocalAccountConstants.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Length >= 1;
        }

        public bool AreUrisEqual(string uri1, string uri2)
        {
            // Comparison is case-sensitive here, unlike IsChildUri, which ignores case.
            return string.Equals(uri1, uri2, StringComparison.Ordinal);
        }

        public bool IsChildUri(string parentUri, string childUri)
        {
            // Backslashes count as slashes, and the added trailing "/" stops "/srv1" from matching
            // "/srv10".
            return parentUri.Equals(childUri, StringComparison.OrdinalIgnoreCase) || childUri.Replace('\\', '/').StartsWith(parentUri.Replace('\\', '/').TrimEnd('/') + "/", StringComparison.InvariantCultureIgnoreCase);
        }

        public string GetRelativeUri(string uri, string rootUri)
        {
            // Assumes uri starts with rootUri; an empty or null root gives an empty relative URI.
            return string.IsNullOrEmpty(rootUri) ? string.Empty : uri.Substring(rootUri.Length).TrimStart('/');
        }
    
        public string CombineUri(string rootUri, string relativeUri)
        {
            // Example: "/a/" and "/b/" give "/a/b"; an empty relative part gives "/a".
            return (rootUri.TrimEnd('/') + "/" + relativeUri.TrimStart('/')).TrimEnd('/');
        }

        public bool IsReadOnlyUri(string uri, AccessControlListData acl)
        {
            return false; // we do not do that in this implementation
        }

        public bool AllowMultipleEntryPoints()
        {
            return false; // no need to throw hints over and over again -> we do not support that on file systems
        }

        public int[] GetAccountObjectTypes()
        {
            return new[] {
                536871424,
                536871168
            };
        }

        public AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource)
        {
            ILocalSecurityAuthority securityAuthority = serviceManager.GetFeature<ILocalSecurityAuthority>();
            // The first path segment is taken as the server name, e.g. "/host.corp/users" gives
            // "host.corp".
            string server = scanResource.Uri.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(server) || securityAuthority.IsDomainController(server)) return new AccountReferenceData[0]; // domain controllers have no local accounts
            List<AccountReferenceData> result = new List<AccountReferenceData>
            {
                new AccountReferenceData { Id = server, Type = 0} // we don't know the correct FQDN
            };
            // A dotted name also adds its first label as a second reference for the same server.
            if (server.Contains('.'))
            {
                server = server.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (!string.IsNullOrEmpty(server)) result.Add(new AccountReferenceData { Id = server, Type = 0 }); // the very same server again, without and with FQDN
            }
            try
            {
                // Connects using the short name when the original contained dots.
                using (IDisposable resourceConnection = securityAuthority.ConnectServer(server))
                {
                    // The administrator is found by the "-500" suffix of its SID.
                    string admin = securityAuthority.GetLocalUsers(resourceConnection, // the UIDs of the administrator account is always the RID (last element) of the SID + 500
                        (userName, comment, sid) => sid).FirstOrDefault(sid => sid.EndsWith("-500", StringComparison.Ordinal));
                    if (!string.IsNullOrEmpty(admin))
                        result.Add(new AccountReferenceData { Id = admin.Substring(0, admin.Length - 4), Type = 1 }); // the server SID always has no RID. To build the SID point to the local administrator account by appending -500 representing local administrator SID.
                }
            }
            catch (Exception exception)
            {
                // resource is not online or object not available -> we don't throw this hint, because it makes no sense!
                serviceManager.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>()?.Error(GetType().Name, $"Error while getting windows server SID: {exception.Message}");
            }
            return result.ToArray(); // return both versions of the server ID + SID
        }

        public SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter)
        {
            return parameter; // we don't do anything special
        }

        public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter)
        {
            return parameter; // we don't do anything special
        }

        public string GetRootUri(string fullQualifiedDomainName)
        {
            return "/" + fullQualifiedDomainName;
        }

        public string GetSystemName(ServiceManager serviceManager, string uri)
        {
            // The Length == 0 check is already covered by IsNullOrEmpty.
            if (string.IsNullOrEmpty(uri) || uri.Length == 0 || !uri.StartsWith("/", StringComparison.Ordinal))
                return string.Empty;

            int end = uri.IndexOf('/', 1);
            // Example: "/srv/users" gives "srv", and "/srv" gives "srv".
            return end < 0 ? uri.Substring(1) : uri.Substring(1, end - 1);
        }
    }
}
