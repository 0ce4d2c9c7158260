/*
 * Validates, compares, splits and joins Teams resource URIs, treating them as '/'-separated paths
 * whose first segment is the system name. A URI is rejected when its first segment parses as a
 * GUID. Scan parameters pass through unchanged, and the root URI is the domain name itself.
 */
using System;

using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;

using welvanix.technologies.m365.constants;

namespace welvanix.technologies.m365.connector.teams;

public class TeamsTechnologyConfigurationConnector : ITechnologyConfigurationConnector
{
    /// <summary>
    /// "host/team" is valid, but a URI whose first segment is a GUID is not. An empty or all-'/'
    /// URI has no segment, so [0] throws IndexOutOfRangeException.
    /// </summary>
    public bool ValidateUri(string uri) =>
        !Guid.TryParse(uri.Split(M365Pathes.Seperators, StringSplitOptions.RemoveEmptyEntries)[0], out _);

    /// <summary>
    /// Case-sensitive, unlike IsChildUri; a null uri1 gives false.
    /// </summary>
    public bool AreUrisEqual(string uri1, string uri2) => uri1?.Equals(uri2, StringComparison.Ordinal) ?? false;

    /// <summary>
    /// A parent counts as its own child. Otherwise the child must start with the parent plus one
    /// '/', so "a/b" is under "a" and "a/" but "ab" is not.
    /// </summary>
    public bool IsChildUri(string parentUri, string childUri) =>
        parentUri.Equals(childUri, StringComparison.OrdinalIgnoreCase) ||
        childUri.StartsWith(parentUri.TrimEnd(M365Pathes.Seperator) + M365Pathes.Seperator,
            StringComparison.InvariantCultureIgnoreCase);

    public string GetRelativeUri(string uri, string rootUri)
    {
        if(string.IsNullOrEmpty(rootUri))
            return string.Empty;

        // Cuts by length only and assumes uri starts with rootUri: "a/b/c" with root "a" gives
        // "b/c".
        return uri.Substring(rootUri.Length).TrimStart(M365Pathes.Seperator);
    }
    
    /// <summary>
    /// "a/" and "/b/" give "a/b"; an empty relative part gives "a".
    /// </summary>
    public string CombineUri(string rootUri, string relativeUri) => 
        (rootUri.TrimEnd(M365Pathes.Seperator) + M365Pathes.Seperator + relativeUri.TrimStart(M365Pathes.Seperator)).TrimEnd(M365Pathes.Seperator);
    
    public bool IsReadOnlyUri(string uri, AccessControlListData acl) => false;

    public bool AllowMultipleEntryPoints() => false;
    
    public int[] GetAccountObjectTypes() => new[] { 536871424 };

    /// <summary>
    /// Returns the entry point URI as two references: one from the default overload and one typed
    /// as a URI reference.
    /// </summary>
    public AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager,
        SystemEntryPointData systemEntryPoint, ScanResourceData scanResource) => new[]
        { systemEntryPoint.Uri.ToAccountReference(), systemEntryPoint.Uri.ToAccountReference(AccountReferenceTypes.UriType) };

    public SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager, SystemScanTaskParameter parameter) => 
        parameter;

    public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter) => 
        parameter;

    public string GetRootUri(string fullQualifiedDomainName) => fullQualifiedDomainName;

    /// <summary>
    /// Keeps the text before the first '/', so "host/team" yields "host"; a URI without '/' is
    /// returned whole.
    /// </summary>
    public string GetSystemName(ServiceManager serviceManager, string uri) => 
        uri.Split(M365Pathes.Seperator)[0];
}
