namespace welvanix.technologies.core.interfaces.connector
{
    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.services;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.scanner;

    /// <summary>
    /// Contains the functionality for URIs.
    /// </summary>
    public interface ITechnologyConfigurationConnector
    {
        /// <summary>
        /// Determines if the URI is allowed for the specific system.
        /// </summary>
        public bool ValidateUri(string uri);

        /// <summary>
        /// Determines if two URIs are equal.
        /// </summary>
        public bool AreUrisEqual(string uri1, string uri2);

        /// <summary>
        /// Determines if first URI is a sub-URI of second URI.
        /// </summary>
        public bool IsChildUri(string parentUri, string childUri);

        /// <summary>
        /// Shortens the URI given a root URI.
        /// </summary>
        public string GetRelativeUri(string uri, string rootUri);

        /// <summary>
        /// Combines the root URI and relative URI into a URI.
        /// </summary>
        public string CombineUri(string rootUri, string relativeUri);

        /// <summary>
        /// Determines if the URI is read-only for the specific system.
        /// </summary>
        public bool IsReadOnlyUri(string uri, AccessControlListData acl);

        /// <summary>
        /// Determines whether the technology is allowed to have multiple entry points.
        /// </summary>
        public bool AllowMultipleEntryPoints();

        /// <summary>
        /// The base technology object type for accounts.
        /// </summary>
        public int[] GetAccountObjectTypes();

        /// <summary>
        /// Gets the account references that are associated with the claim.
        /// </summary>
        public AccountReferenceData[] GetClaimAccountReferences(ServiceManager serviceManager, SystemEntryPointData systemEntryPoint, ScanResourceData scanResource);

        /// <summary>
        /// Configures the system scan task.
        /// </summary>
        public SystemScanTaskParameter ConfigureSystemScanParameter(ServiceManager serviceManager,SystemScanTaskParameter parameter);

        /// <summary>
        /// Configures the resource scan task.
        /// </summary>
        public ResourceScanTaskParameter ConfigureResourceScanParameter(ServiceManager serviceManager, ResourceScanTaskParameter parameter);

        /// <summary>
        /// Transforms an FQDN with the option to alter
        /// the URI based on the technology.
        /// </summary>
        /// <param name="fullQualifiedDomainName">Provided FQDN.</param>
        /// <returns>Soon-to-be internal URI.</returns>
        public string GetRootUri(string fullQualifiedDomainName);

        /// <summary>
        /// Gets a system's name.
        /// </summary>
        /// <param name="serviceManager">Combined WELVANIX services.</param>
        /// <param name="uri">Identifier for the system.</param>
        /// <returns>System name.</returns>
        public string GetSystemName(ServiceManager serviceManager, string uri);
    }
}
