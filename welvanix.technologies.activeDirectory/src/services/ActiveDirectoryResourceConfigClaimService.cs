/*
 * Serves Active Directory domains and their child objects as browsable resources for technology 1,
 * and derives its routing parameters from login credentials. GetRootResources lists one root
 * resource per known domain under the impersonated credential. If that fails, it falls back to a
 * single resource for the filter or the user's domain. GetChildrenResources and GetUpdatedResource
 * read objects through the technology-1 connector and turn them into ResourceData, with every new
 * resource drawing its ID from the shared nextResourceId counter. Load sets the login type that
 * the impersonating calls pass on, and UpdateRoutingParameters turns credentials into one routing
 * set per distinct claim ID.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Threading;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.attributes;

using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.services.claims;

using Newtonsoft.Json;

namespace welvanix.technologies.activeDirectory.services
{
    public sealed class ActiveDirectoryResourceConfigClaimService : TechnologyResourceConfigService
    {
        /// <summary>
        /// Set from configuration in Load and 0 until then.
        /// </summary>
        private int loginType;
        /// <summary>
        /// Shared counter for every ResourceId this instance hands out, root and child alike. It is
        /// incremented with Interlocked so concurrent calls get distinct IDs, starting at 1.
        /// </summary>
        private int nextResourceId;

        [InjectedService(RunLevel.Load)]
        IDomainCollection domainCollection;
        [InjectedService(RunLevel.Load)]
        IDomainNameTranslation domainNameTranslation;
        [InjectedService(RunLevel.Load)]
        IApplicationConfiguration applicationConfiguration;
        [InjectedService(RunLevel.Startup)]
        IThreadCredentialImpersonation threadCredentialImpersonation;
        [InjectedService(RunLevel.Load)]
        IThreadImpersonation threadImpersonation;
        
        public override int TechnologyId { get { return 1; } }



        /// <summary>
        /// Gets the scanner parameter sets
        ///  each parameter set requires a claim ID
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists")]
        public override object[][] RoutingParameterSets
        {
            get;
            set;
        }


        /// <summary>
        /// Impersonation wraps both the domain listing and the fallback. A failed domain listing
        /// alone only triggers the fallback. If impersonation itself or the fallback throws, the
        /// outer catch returns null.
        /// </summary>
        public override ResourceData[] GetRootResources(int credentialId, string filter)
        {
            try
            {
                using (threadCredentialImpersonation.Impersonate(credentialId, loginType, true, false))
                {
                    try
                    {
                        return getScannableResourcesFromDomain(filter, 1);
                    }
                    catch (Exception)
                    {
                        LogError("Error getting all server from domain, Fallback just CARO-server");
                        return getLocalUserDomainOrFilterAsFallBack(filter, 1);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private ResourceData[] getLocalUserDomainOrFilterAsFallBack(string filter, int technologyId)
        {
            // A null or empty filter falls back to the current user's domain name.
            // Dns.GetHostAddresses throws for a name it cannot resolve, which reaches the outer
            // catch in GetRootResources; an empty address list returns null here.
            var filterValue = string.IsNullOrEmpty(filter) ? Environment.UserDomainName : filter;
            var csAddress = Dns.GetHostAddresses(filterValue);

            if (csAddress.Length != 0)
            {
                List<ResourceData> scannableResources = new List<ResourceData>();
                lock (scannableResources)
                {
                    scannableResources.Add(createScannableResource(filterValue, technologyId));
                    return scannableResources.ToArray();
                }
            }
            else return null;
        }

        /// <summary>
        /// Children come back as new ResourceData with fresh IDs. Any exception is logged at debug
        /// level and yields an empty array, while a null result from the connector passes through
        /// as null.
        /// </summary>
        public override ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource)
        {
            try
            {
                var resourceConnector = ServiceManager.GetFeature<ITechnologyConnectorRegistry>(true, false).
                    GetTechnologyConnector(1).ResourceConnector;
                ResourceScanTaskParameter scanParameters = new ResourceScanTaskParameter() { EntryPoint = new SystemEntryPointData() { ScanConfiguration = new ScanConfigurationData() { ReadEntryPoints = false } } };
                // Depth counts the backslash separators in the normalized URI: a normalized path
                // "a\b\c" splits into 3 parts, giving depth 2.
                ScanResourceData actualResource = new ScanResourceData()
                {
                    Depth = parentResource.Uri.ToNormalPath().Split('\\').Length - 1,
                    IsFolder = true,
                    ParentResourceId = 0,
                    ResourceId = 1,
                    ScanUri = parentResource.Uri,
                    Uri = parentResource.Uri
                };
                // The scan resource is initialized before impersonation starts; only the child
                // enumeration and conversion run under the credential.
                resourceConnector.InitializeScanResource(ServiceManager, null, actualResource);
                using (threadCredentialImpersonation.Impersonate(credentialId, loginType, true, true))
                {
                    ScanResourceData[] childrenScanResources = resourceConnector.GetChildrenObjects(ServiceManager, null, scanParameters, actualResource);
                    ResourceData[] childrenResources = convertScanResourceData(childrenScanResources, parentResource);
                    // The parent's native object, if it is disposable, is released once the
                    // children have been converted.
                    if (actualResource.NativeObject is IDisposable)
                        ((IDisposable)actualResource.NativeObject).Dispose();
                    return childrenResources;
                }
            }
            catch (Exception ex)
            {
                LogDebug(string.Format("Error while retrieving children resources: {0}", ex));
                return new ResourceData[0];
            }
        }

        /// <summary>
        /// Reads the resource again through the connector, under the credential.
        /// </summary>
        public override ResourceData GetUpdatedResource(int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint)
        {
            // There is no catch here, so connector and connection errors propagate to the caller.
            // The connection is opened with the credential ID instead of through thread
            // impersonation.
            var resourceConnector = ServiceManager.GetFeature<ITechnologyConnectorRegistry>(true, false).GetTechnologyConnector(1).ResourceConnector;
            var scanResource = new ScanResourceData { Uri = resource.Uri, ScanUri = resource.Uri, ClaimId = resource.ClaimId, SiteId = systemEntryPoint.SiteId, ResourceId = 1, IsFolder = true };
            using (var resourceConnection = resourceConnector.OpenResourceConnection(ServiceManager, ResourceConnectionScope.Resources, resource.Uri, credentialId))
            {
                resourceConnector.InitializeScanResource(ServiceManager, resourceConnection, scanResource);
                // FillResource takes the resource by ref, so the returned object can be a
                // different instance from the argument.
                resourceConnector.FillResource(ServiceManager, resourceConnection, new ResourceScanTaskParameter { EntryPoint = systemEntryPoint }, scanResource, ref resource);
            }

            (scanResource.NativeObject as IDisposable)?.Dispose();
            return resource;
        }

        /// <summary>
        /// Returns null for null input. Each child takes technology, entry point, claim and scan
        /// from the parent, sits one level below its scan depth, and keeps its native object as
        /// JSON in a "Native" property.
        /// </summary>
        private ResourceData[] convertScanResourceData(ScanResourceData[] scanResData, ResourceData parentData)
        {
            if (scanResData == null)
                return null;

            List<ResourceData> output = new List<ResourceData>();
            foreach (var actData in scanResData)
            {
                int id = Interlocked.Increment(ref nextResourceId);
                string resourceName = actData.Uri;
                try
                {
                    resourceName = actData.Uri.Split('=')[1].Split(',')[0];
                }
                catch
                {
                }
                var data = new ResourceData()
                {
                    ResourceReferenceId = -1,
                    TechnologyId = parentData.TechnologyId,
                    SystemEntryPointId = parentData.SystemEntryPointId,
                    ClaimId = parentData.ClaimId,
                    ScanId = parentData.ScanId,
                    ParentResourceId = parentData.ResourceId,
                    ResourceId = id,
                    Uri = actData.Uri,

                    ObjectType = 1073741824,
                    Name = resourceName,
                    Acl = null,
                    AclFlags = 0,
                    AclId = -1,
                    ChildrenAclFlags = 0,
                    Depth = actData.Depth + 1,
                    Description = null,
                    Warnings = null,
                    Errors = null,
                    HasContainerChildren = true,
                    HasDocumentChildren = false,

                    Properties = new PropertyData[] { new PropertyData() { Name = "Native", Values = new string[] { JsonConvert.SerializeObject(actData.NativeObject) } } }
                };
                output.Add(data);
            }
            return output.ToArray();
        }


        /// <summary>
        /// Each domain becomes one root resource. A failure on one domain is logged at debug level
        /// and skipped. A failure while enumerating the domains is logged and rethrown, so
        /// GetRootResources switches to its fallback.
        /// </summary>
        private ResourceData[] getScannableResourcesFromDomain(string resourceFilter, int technologyId)
        {
            try
            {
                List<ResourceData> scannableResources = new List<ResourceData>();
                foreach (Domain domain in domainCollection.GetDomains())
                {
                    try
                    {
                        var result = createScannableResource(domain.Name, technologyId);
                        scannableResources.Add(result);
                    }
                    catch (Exception e)
                    {
                        LogDebug(e.Message);
                    }
                }
                return scannableResources.ToArray();
            }
            catch (Exception ex)
            {
                LogError(string.Format("Error while retrieving scannable resources: {0}", ex));
                throw;
            }
        }               
        private ResourceData createScannableResource(string activeDirectoryName, int technologyId)
        {
            return new ResourceData
            {
                ResourceReferenceId = -1,
                TechnologyId = technologyId,
                SystemEntryPointId=-1,
                ScanId=-1,
                ParentResourceId=-1,
                ResourceId = Interlocked.Increment(ref nextResourceId),
                Uri = "LDAP://DC=" + activeDirectoryName.Replace(".", ",DC="),                
                ObjectType = 1073741825,
                Name = activeDirectoryName,
                Acl = null,
                AclFlags = 0,
                AclId = -1,
                ChildrenAclFlags = 0,
                Depth = 0,
                Description = "Active Directory root entry",
                Warnings = null,
                Errors = null,
                HasContainerChildren = true,
                HasDocumentChildren = false,
                Properties = null
            };
        }

        protected override void Load()
        {
            base.Load();
            // Defaults to "Interactive" when the key is absent; GetRootResources,
            // GetChildrenResources and UpdateRoutingParameters all pass this value on.
            loginType = LoginTypes.ToLoginType(applicationConfiguration.GetValue<string>("loginTypes.activeDirectoryResourceConfigClaims", "Interactive"));
        }

        /// <summary>
        /// Builds the routing parameter sets from the claims of the given login credentials
        /// </summary>
        /// <param name="loginCredentials">LoginCredentialData[]</param>

        protected override void UpdateRoutingParameters(LoginCredentialData[] loginCredentials)
        {
            // Removes duplicate claim IDs, so credentials that map to the same claim add one
            // routing set between them.
            HashSet<int> addedClaimIds = new HashSet<int>();
            List<object[]> routingParameters = new List<object[]>();
            foreach (var loginData in loginCredentials)
            {
                // Only account reference types 0 and 1 are considered; other credentials
                // contribute nothing.
                if (loginData.AccountReferenceType == 0 || loginData.AccountReferenceType == 1)
                {
                    // Because the set ignores case, translations that differ from the original
                    // name only in case collapse into one entry before GetClaimId sees them.
                    var otherNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { loginData.AccountReferenceClaim };
                    try
                    {
                        // Name translation runs under the credential's impersonation. If it fails,
                        // or GetClaimId fails, the collected names are logged and this credential
                        // is skipped.
                        using (threadImpersonation.Impersonate(loginData, loginType, false, true, true))
                        {
                            otherNames.Add(domainNameTranslation.GetFullQualifiedDomainName(loginData.AccountReferenceClaim));
                            otherNames.Add(domainNameTranslation.GetNetBiosDomainName(loginData.AccountReferenceClaim));

                            int claimId = GetClaimId(otherNames.ToArray());
                            if (!addedClaimIds.Add(claimId))
                            {
                                continue;
                            }
                            // Each set holds the claim ID followed by the constant 1.
                            routingParameters.Add(new object[] { claimId, 1 });
                        }
                    }
                    catch (Exception e)
                    {
                        LogError(string.Format("Error while updating available claims {0} for file system: {1}", JsonConvert.SerializeObject(otherNames), e));
                        continue;
                    }
                }
            }
            // Replaces the previous sets entirely; an empty credential array gives an empty array,
            // not null.
            RoutingParameterSets = routingParameters.ToArray();
        }
    }
}
