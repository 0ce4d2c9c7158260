/*
 * Defines how Entra ID URIs are validated, compared, nested, split and joined. It also names the
 * system, taken from the first path segment, and the single account object type. Claim account
 * references are built from the entry point URI. Scan parameters and the root URI pass through
 * unchanged, only one entry point is allowed, and no URI is read-only.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.constants;
using System;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyConfigurationConnector : ITechnologyConfigurationConnector
{
    #region ITechnologyConfigurationConnector implementation

    public bool ValidateUri(string uri)
    {
        // A URI is valid only when its first non-empty segment, split on M365Pathes.Seperators, is
        // not a GUID. So a domain-style first segment passes and a bare GUID fails.
        return !Guid.TryParse(uri.Split(M365Pathes.Seperators, StringSplitOptions.RemoveEmptyEntries)[0], out var _);
    }

    public bool AreUrisEqual(string uri1, string uri2)
    {
        // The comparison is ordinal and case-sensitive. A null uri1 gives false, even when uri2 is
        // also null.
        return uri1?.Equals(uri2, StringComparison.Ordinal) ?? false;
    }

    public bool IsChildUri(string parentUri, string childUri)
    {
        // Equality ignores case. The child test needs a slash boundary, so "t/groups" is a parent
        // of "T/groups/x" but not of "t/groupsx". A trailing slash on the parent is trimmed first.
        return parentUri.Equals(childUri, StringComparison.OrdinalIgnoreCase) || childUri.StartsWith(parentUri.TrimEnd('/') + "/", StringComparison.InvariantCultureIgnoreCase);
    }

    public string GetRelativeUri(string uri, string rootUri)
    {
        // Otherwise the URI is assumed to start with rootUri, and exactly rootUri.Length
        // characters are cut off. For example, uri "t/groups/x" with root "t" gives "groups/x".
        if (string.IsNullOrEmpty(rootUri)) return string.Empty;

        return uri.Substring(rootUri.Length).TrimStart('/');
    }

    public string CombineUri(string rootUri, string relativeUri)
    {
        // The parts are joined with exactly one slash and any trailing slash is dropped. "t/" plus
        // "/groups" gives "t/groups", and an empty relative part gives "t".
        return (rootUri.TrimEnd('/') + "/" + relativeUri.TrimStart('/')).TrimEnd('/');
    }

    public bool IsReadOnlyUri(string uri, AccessControlListData acl)
    {
        return false;
    }

    public bool AllowMultipleEntryPoints()
    {
        return false;
    }

    public int[] GetAccountObjectTypes()
    {
        return new[] { 536871424 };
    }

    public AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource)
    {
        // Two claim references are built from the same entry point URI with ToAccountReference,
        // passing 0 and 6.
        return new[] { systemEntryPoint.Uri.ToAccountReference(0), systemEntryPoint.Uri.ToAccountReference(6) };
    }

    public SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter)
    {
        return parameter;
    }

    public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter)
    {
        return parameter;
    }

    public string GetRootUri(string fullQualifiedDomainName)
    {
        return fullQualifiedDomainName;
    }

    public string GetSystemName(ServiceManager serviceManager, string uri)
    {
        // The system name is the text before the first slash: "tenant/groups" gives "tenant", and
        // a URI without a slash is returned whole.
        return uri.Split('/')[0];
    }

    #endregion
}
