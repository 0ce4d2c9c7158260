using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.io;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services.claims;
using Newtonsoft.Json;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// Provides file system resource configuration and management services for claim-based access control.
    /// </summary>
    /// <remarks>
    /// This service handles:
    /// <list type="bullet">
    /// <item>File system resource scanning and discovery</item>
    /// <item>Hierarchical resource access management</item>
    /// <item>Domain-based resource filtering</item>
    /// <item>File server and share enumeration</item>
    /// <item>Dynamic resource tree navigation</item>
    /// </list>
    /// </remarks>
    /// <seealso cref="TechnologyResourceConfigService" />
    public sealed class FileSystemResourceConfigClaimService : TechnologyResourceConfigService
    {
        /// <summary>
        /// This is set in Load and used for every impersonation in this service. Until Load has run
        /// it holds the default of zero.
        /// </summary>
        private int loginType;
        /// <summary>
        /// This counter is shared by root and child resources. Children take their ids through
        /// Interlocked.Increment, so ids issued concurrently stay distinct.
        /// </summary>
        private int nextResourceId;
        private ITechnologyResourceConnector resourceConnector;

        /// <summary>
        /// Translates domain names into their FQDN and NetBIOS forms.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IDomainNameTranslation domainNameTranslation;

        /// <summary>
        /// Configuration handler for accessing system settings.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        /// <summary>
        /// Environment information provider.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IEnvironment environment;

        /// <summary>
        /// Impersonation by stored credential identifier.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IThreadCredentialImpersonation threadCredentialImpersonation;

        /// <summary>
        /// Impersonation by login credential.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IThreadImpersonation threadImpersonation;

        /// <summary>
        /// Common file system provider.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IFileSystem fileSystem;

        /// <summary>
        /// Registry of the technology connectors.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        /// <summary>
        /// Object cloning service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IClone clone;

        #region Overrides of TechnologyResourceConfigService

        /// <summary>
        /// Gets the technology identifier for file system operations.
        /// </summary>
        /// <value>The file system technology identifier.</value>
        /// <remarks>
        /// This identifier is used to:
        /// <list type="bullet">
        /// <item>Register file system handlers in Layer 6 routing</item>
        /// <item>Determine service execution context</item>
        /// <item>Enable file system specific operations</item>
        /// </list>
        /// </remarks>
        public override int TechnologyId => 2;

        /// <summary>
        /// Gets or sets the routing parameters for service operations.
        /// </summary>
        /// <value>Array of parameter sets holding the claim ID and the technology ID.</value>
        /// <remarks>
        /// Used for:
        /// <list type="bullet">
        /// <item>Service registration in Layer 6 routing</item>
        /// <item>Task distribution and load balancing</item>
        /// <item>File system system identification</item>
        /// <item>Credential verification context</item>
        /// </list>
        /// </remarks>
        public override object[][] RoutingParameterSets { get; set; }

        /// <summary>
        /// Retrieves the root resources accessible with the specified credentials and filter criteria.
        /// </summary>
        /// <param name="credentialId">The identifier of the credential to use for access.</param>
        /// <param name="filter">The filter string to apply to the resource names.</param>
        /// <returns>An array of <see cref="ResourceData"/> representing the root file servers.</returns>
        /// <remarks>
        /// This method:
        /// <list type="bullet">
        /// <item>Impersonates the user using provided credentials</item>
        /// <item>Scans Active Directory for available file servers</item>
        /// <item>Applies filtering based on criteria</item>
        /// <item>Provides fallback mechanisms for server access</item>
        /// </list>
        /// </remarks>
        public override ResourceData[] GetRootResources(int credentialId, string filter)
        {
            try
            {
                // Impersonate user with $credentialId
                using (threadCredentialImpersonation.Impersonate(credentialId, loginType, true, false))
                {
                    try
                    {
                        // Use UNC path matching OU/resource filter
                        var resources = new Dictionary<string, ResourceData>(StringComparer.OrdinalIgnoreCase);
                        var scannableResources = getScannableResourcesFromDomain(filter, TechnologyId);
                        foreach (var scannableResource in scannableResources)
                        {
                            resources[scannableResource.Name] = scannableResource;
                        }

                        // The local machine is added only when the directory search found nothing
                        // and no filter was given. A filter that matches nothing returns an empty
                        // array.
                        if (scannableResources.Length == 0 && string.IsNullOrEmpty(filter))
                        {
                            try
                            {
                                // The fallback may return null when the name does not resolve, so
                                // only the first entry is used and only when present.
                                var fallBackResource = getLocalCaroMachineOrFilterAsFallBack(filter, TechnologyId).FirstOrDefault();
                                if (fallBackResource != null)
                                {
                                    resources[fallBackResource.Name] = fallBackResource;
                                }
                            }
                            catch (Exception exFallBack)
                            {
                                LogError("Error getting Fallback (getLocalCaroMachineOrFilterAsFallBack): " + exFallBack.Message);
                            }
                        }

                        return resources.Values.ToArray();
                    }
                    catch (Exception e1)
                    {
                        try
                        {
                            LogWarning("Error getting all server from domain, Fallback just CARO-server: " + e1.Message);
                            // If the directory search itself throws, the fallback result is
                            // returned directly. That result may be null.
                            return getLocalCaroMachineOrFilterAsFallBack(filter, TechnologyId);
                        }
                        catch (Exception efb)
                        {
                            LogError("Error getting Fallback within exception (getLocalCaroMachineOrFilterAsFallBack): " + efb.Message);
                            return null;
                        }
                    }
                }
            }
            catch
            {
                // Failure to impersonate ends here and returns null rather than an empty array.
                return null;
            }
        }

        private ResourceData[] getLocalCaroMachineOrFilterAsFallBack(string filter, int technologyId)
        {
            // A non-empty filter is used as the host name itself. Dns.GetHostAddresses throws when
            // that name cannot be resolved.
            var localhostname = string.IsNullOrEmpty(filter) ? Environment.MachineName : filter;
            var ipAddresses = Dns.GetHostAddresses(localhostname);
            if (ipAddresses.Length > 0)
            {
                var hostResource = new List<ResourceData>();
                lock (hostResource)
                {
                    hostResource.Add(createRootResourceData(localhostname, technologyId));
                    return hostResource.ToArray();
                }
            }
            // Null is returned when the name resolves but has no addresses.
            return null;
        }

        /// <summary>
        /// Use this procedure to query every available file servers of the domain in scan
        ///
        /// The returned collection is threadsafe
        /// </summary>
        /// <param name="resourceFilter"></param>
        /// <param name="technologyId"></param>
        /// <returns></returns>
        private ResourceData[] getScannableResourcesFromDomain(string resourceFilter, int technologyId)
        {
            try
            {
                // Define what to search for
                // All computer objects
                string searchFilter = "(objectCategory=computer)";

                // Define the search to execute
                using (DirectorySearcher searcher = new DirectorySearcher { Filter = searchFilter })
                {
                    // Search only referring to the attributes needed
                    searcher.PropertiesToLoad.Add("Path");
                    // Setting a page size turns on paged results, so large directories are
                    // returned in full across several pages rather than being cut off at the
                    // server limit.
                    searcher.PageSize = 10;

                    // Search for the servers
                    using (SearchResultCollection results = searcher.FindAll())
                    {
                        var fileServerResources = new List<ResourceData>();
                        lock (fileServerResources)
                        {
                            // Intialize the filter - pattern maybe adjusted later
                            int pathBeginningDc = 10; // LDAP://CN=
                            int pathBeginningWoDc = 8;
                            // Check each result
                            foreach (SearchResult sr in results)
                            {
                                try
                                {
                                    // Filter for file servers that implement our scheme
                                    string fileServerName = sr.Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ?
                                        sr.Path.Split(new[] { ',' })[0].Substring(pathBeginningDc).ToLower() :
                                        sr.Path.Split(new[] { ',' })[0].Substring(pathBeginningWoDc).ToLower();

                                    // The filter is a case-insensitive substring test on the
                                    // lower-cased first name segment. For example, "FS" matches
                                    // "cn=fs01".
                                    if (string.IsNullOrEmpty(resourceFilter) || fileServerName.Contains(resourceFilter.ToLower()))
                                    {
                                        fileServerResources.Add(createRootResourceData(fileServerName, technologyId));
                                    }
                                }
                                catch (Exception e1)
                                {
                                    // A malformed path skips only that entry and logs it. Failures
                                    // of the search itself are rethrown to the caller.
                                    LogError(e1.Message);
                                }
                            }
                        }
                        return fileServerResources.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                LogError(string.Format("Error while retrieving resources: {0}", e));
                throw;
            }
        }

        /// <summary>
        /// Use this procedure to create the root resource of a file server
        ///
        /// Depth: Depth within the resource tree
        /// Id: Unique identifier for this resource. Defined by initialization
        /// ParentId: Unique identifier for the parent resource. Defined by initialization
        /// </summary>
        /// <param name="fileServerName"></param>
        /// <param name="technologyId"></param>
        /// <returns></returns>
        private ResourceData createRootResourceData(string fileServerName, int technologyId)
        {
            var resourceData = new ResourceData
            {
                ResourceReferenceId = -1,
                TechnologyId = technologyId, // Fits to scanner task (ServiceManager)
                SystemEntryPointId = -1,     // Ambiguous identifier
                ClaimId = 0,                 // Best "fit" for the server scope
                ScanId = -1,                // Ambiguous identifier
                ParentResourceId = -1,       // Fits to a start point of depth
                ResourceId = Interlocked.Increment(ref nextResourceId),            // Used for communication
                Uri = "\\\\" + fileServerName,
                ObjectType = 0x40000001,
                Name = fileServerName,
                Acl = null,                 // Root has no AccessControlList
                AclFlags = 0,
                AclId = -1,
                ChildrenAclFlags = 0,
                Depth = 1,                  // Fits to our (local) resource start point
                Description = "Fileserver Root Entry",
                Warnings = null,
                Errors = null,
                HasContainerChildren = true,
                HasDocumentChildren = false,
                Properties = null,
            };
            return resourceData;
        }

        /// <summary>
        /// Use this procedure to
        /// - impersonate the $credentialId user with $loginType login type
        /// - retrieve the children resources of $parentResource
        /// </summary>
        /// <param name="credentialId"></param>
        /// <param name="parentResource"></param>
        /// <returns></returns>
        public override ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource)
        {
            try
            {
                // Entry points are read only when the parent is a bare file server UNC path, which
                // lists its shares. Deeper parents list their folders instead.
                var scanTaskParameter = new ResourceScanTaskParameter()
                {
                    EntryPoint = new SystemEntryPointData()
                    {
                        ScanConfiguration = new ScanConfigurationData()
                        {
                            ReadEntryPoints = parentResource.Uri.IsFileServerUncPath()
                        }
                    }
                };

                var parentScanRes = new ScanResourceData
                {
                    Depth = parentResource.Uri.ToNormalPath().Split('\\').Length - 1,
                    IsFolder = true,
                    ParentResourceId = 0,
                    ResourceId = 1, // Using 1 as a non-zero value, required to init scan resource (notnull)
                    ScanUri = parentResource.Uri,
                    Uri = parentResource.Uri,
                    ClaimId = parentResource.ClaimId
                };

                // Impersonate user with $credentialId
                using (var ctBackupContext = threadCredentialImpersonation.Impersonate(credentialId, loginType, true, true))
                {

                    // The scan resource must be initialized under the impersonated context before
                    // its children are read.
                    resourceConnector.InitializeScanResource(ServiceManager, ctBackupContext, parentScanRes);
                    var childScanRes = resourceConnector.GetChildrenObjects(ServiceManager, null, scanTaskParameter, parentScanRes);

                    var resourceDatas = convertScanResourceData(childScanRes, parentResource);

                    // The native object is disposed only after conversion, because conversion
                    // serializes each child's native object. The parent's native object is not
                    // disposed if an exception is thrown before this point.
                    if (parentScanRes.NativeObject is IDisposable)
                        ((IDisposable)parentScanRes.NativeObject).Dispose();

                    return resourceDatas;
                }
            }
            catch (Exception e)
            {
                LogDebug(string.Format("Error while retrieving children resources: {0}", e));
                // Any failure yields an empty array, so the caller cannot tell an error apart from
                // a folder with no children.
                return new ResourceData[0];
            }
        }

        /// <summary>
        /// Use this procedure to:
        /// - impersonate the resource to retrieve updated resource status
        /// - return updated resource with clone resource
        /// </summary>
        /// <param name="credentialId"></param>
        /// <param name="resource"></param>
        /// <param name="systemEntryPoint"></param>
        /// <returns></returns>
        public override ResourceData GetUpdatedResource(int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint)
        {
            try
            {
                var resourceScanTaskParameter = new ResourceScanTaskParameter()
                {
                    EntryPoint = systemEntryPoint
                };

                // Scan for resource nodes below resource
                var scanResource = new ScanResourceData
                {
                    // Depth of resource within the tree
                    Depth = resource.Uri.ToNormalPath().Split('\\').Length - systemEntryPoint.Uri.ToNormalPath().Split('\\').Length - 1,
                    IsFolder = true,
                    // ResourceID of the parent resource itself
                    ParentResourceId = 0,
                    ResourceId = 1, // Using 1 as a non-zero value, required to init scan resource (notnull)
                    ScanUri = resource.Uri,
                    Uri = resource.Uri,
                    ClaimId = resource.ClaimId,
                    SiteId = systemEntryPoint.SiteId
                };

                // Impersonate user with $credentialId
                using (var ctBackupContext = threadCredentialImpersonation.Impersonate(credentialId, loginType, true, true))
                {
                    resourceConnector.InitializeScanResource(ServiceManager, ctBackupContext, scanResource);
                    resourceConnector.FillResource(ServiceManager, ctBackupContext, resourceScanTaskParameter,
                        scanResource, ref resource);

                    // The copy is taken after FillResource rewrites resource through ref. The
                    // value returned is therefore the refreshed state.
                    var resourceCopy = clone.CloneObject(resource);

                    if (scanResource.NativeObject is IDisposable)
                        ((IDisposable) scanResource.NativeObject).Dispose();
                    return resourceCopy;
                }
            }
            catch (Exception e)
            {
                LogDebug(string.Format("Error while retrieving resource update: {0}", e));
                return null;
            }
        }

        private ResourceData[] convertScanResourceData(ScanResourceData[] scanResData, ResourceData parentData)
        {
            // A null input is passed through as null, while an empty input gives an empty array.
            if (scanResData == null) return null;
            var resources = new List<ResourceData>();

            foreach (var scanData in scanResData)
            {
                // Resource ID Management
                var resourceID = Interlocked.Increment(ref nextResourceId);
                // Children (Folder&Documents)
                var hasChildren = false;
                try
                {
                    // Use common file system provider to check if there are any directories within resource
                    var subDirs = fileSystem.GetDirectories(scanData.Uri, null, SearchOption.TopDirectoryOnly);
                    hasChildren = subDirs != null && subDirs.Length > 0;
                }
                catch
                {
                    // ignored
                }
                var resourceData = new ResourceData
                {
                    ResourceReferenceId = -1,
                    TechnologyId = parentData.TechnologyId, // Using same as the parents
                    SystemEntryPointId = parentData.SystemEntryPointId,     // Ambiguous identifier - using same as the parents
                    ClaimId = parentData.ClaimId,                 // As it is - using same as the parents
                    ScanId = parentData.ScanId,                // Ambiguous identifier
                    ParentResourceId = parentData.ResourceId,       // Fits to a start point of depth
                    ResourceId = resourceID,
                    Uri = scanData.Uri,
                    ObjectType = scanData.Uri.IsShareUncPath() ? 0x40000010 : 0x40000020,
                    Name = Path.GetFileName(scanData.Uri),
                    Acl = null,                 // Root has no FileSystemAcl at this moment and this stage
                    AclFlags = 0,
                    AclId = -1,
                    ChildrenAclFlags = 0,
                    Depth = scanData.Depth + 1,               
                    Description = null,
                    Warnings = null,
                    Errors = null,
                    HasContainerChildren = hasChildren,
                    HasDocumentChildren = false,
                    Properties = new[]
                    {
                        new PropertyData
                        {
                            // The native scan object is kept as compact JSON so the resource can
                            // be rebuilt later.
                            Name = "Native",
                            Values = new[] {JsonConvert.SerializeObject(scanData.NativeObject, Formatting.None)}
                        },
                    },
                };
                resources.Add(resourceData);
            }
            return resources.ToArray();
        }

        #endregion

        #region Overrides of Service

        /// <summary>
        /// Called when the service is loaded to initialize context and credentials.
        /// </summary>
        protected override void Load()
        {
            base.Load();
            // If the key is absent, "Interactive" is used. The value must be set before any
            // impersonation in this service.
            loginType = LoginTypes.ToLoginType(
                applicationConfiguration.GetValue(
                    "loginTypes.fileSystemResourceConfigClaims", "Interactive"));
        }
        #endregion

        #region Overrides of ParameterRoutedFeatureService

        /// <summary>
        /// Called when Layer 6 activates in the user context and before RPC services are communication enabled
        /// </summary>
        protected override void Activate()
        {
            base.Activate();
            // The connector is resolved once on activation. The resource methods throw until this
            // has run.
            resourceConnector = technologyConnectorRegistry.GetTechnologyConnector(TechnologyId).ResourceConnector;
        }

        /// <summary>
        /// Update routing parameters for file system services.
        /// </summary>
        /// <param name="loginCredentials">Available user credentials</param>
        protected override void UpdateRoutingParameters(LoginCredentialData[] loginCredentials)
        {
            // This prevents a claim id from being added twice when several credentials resolve to
            // the same claim.
            var processedClaims = new HashSet<int>();
            var routingParameters = new List<object[]>();

            foreach (var loginCredential in loginCredentials)
            {
                var claims = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { loginCredential.AccountReferenceClaim };
                // Domain authentication providers
                if (loginCredential.AccountReferenceType == 0)
                {
                    try
                    {
                        // Name translation runs under the credential's identity, so each
                        // translation is done as that user.
                        using (threadImpersonation.Impersonate(loginCredential, loginType, false, true, true))
                        {
                            claims.Add(domainNameTranslation.GetFullQualifiedDomainName(loginCredential.AccountReferenceClaim));
                            claims.Add(domainNameTranslation.GetNetBiosDomainName(loginCredential.AccountReferenceClaim));

                            var claimId = GetClaimId(claims.ToArray());
                            // The continue leaves the using block, so the impersonation context is
                            // still disposed.
                            if (!processedClaims.Add(claimId))
                                continue;

                            // The second element is this service's technology id of 2, written as
                            // a literal.
                            routingParameters.Add(new object[] { claimId, 2 });
                        }
                    }
                    catch (Exception e)
                    {
                        base.LogError(string.Format("Error while updating available claims {0} for file system: {1}",
                            JsonConvert.SerializeObject(claims), e));
                    }
                }
            }

            // Try to get a claim for the current computer, too
            int comClaimID = GetClaimId(new[] { environment.DnsHostName, environment.HostName });
            // The computer claim is always added, even if it repeats a domain claim id.
            routingParameters.Add(new object[]{comClaimID,2});

            // The whole set is replaced in one assignment.
            RoutingParameterSets = routingParameters.ToArray();
        }
        #endregion
    }
}
