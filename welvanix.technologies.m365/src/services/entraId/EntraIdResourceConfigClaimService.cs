/*
 * Exposes Entra ID as a resource tree for claim configuration: one tenant root with no children, a
 * refresh that rereads a resource through the registered connector, and one routing set per login
 * credential. The injected m365 service authorizes a credential before the tenant name is read. A
 * refresh builds a scan resource from the given resource, opens a connection, initializes the scan
 * resource and then fills the resource in place.
 */
using System;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.exceptions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.services.claims;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.m365.interfaces;
using welvanix.technologies.m365.constants;

namespace welvanix.technologies.m365.services.entraId;

public sealed class EntraIdResourceConfigClaimService : TechnologyResourceConfigService
{
    /// <summary>
    /// Replaced as a whole by UpdateRoutingParameters; each inner array holds a claim id followed
    /// by the Entra ID technology id.
    /// </summary>
    public override object[][] RoutingParameterSets { get; set; }

    /// <summary>
    /// Filled by injection at the Load run level; GetRootResources uses it to authorize the
    /// credential.
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IMicrosoft365 m365Service;

    public override int TechnologyId => TechnologyIds.EntraId;

    /// <summary>
    /// The tenant directory is the only root: one entry whose name and Uri are both the tenant
    /// name, for example "contoso" for each.
    /// </summary>
    public override ResourceData[] GetRootResources(int credentialId, string? filter)
    {
        // The authorized connection supplies the tenant name that becomes both Name and Uri of the
        // root.
        var graphService = m365Service.Authorize(credentialId);
        string tenant = graphService.GetTenantName();
        return new ResourceData[]
        {
            new ResourceData()
            {
                // Negative ids mark values with no stored record yet; only ResourceId starts at
                // zero.
                TechnologyId = TechnologyIds.EntraId,
                ObjectType = ResourceTypes.EntraIdTenantDirectory,
                Name = tenant,
                Acl = null,
                AclFlags = 0L,
                AclId = -1,
                ChildrenAclFlags = 0L,
                Depth = 0,
                Description = $"Microsoft Entra ID root entry for {tenant}",
                Uri = tenant,
                ResourceReferenceId = -1,
                SystemEntryPointId = -1,
                ScanId = -1,
                ParentResourceId = -1,
                ResourceId = 0,
                Warnings = null,
                Errors = null,
                HasContainerChildren = true,
                HasDocumentChildren = false,
                Properties = null,
            },
        };
    }

    public override ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource)
    {
        // The tenant root lists no children here; an empty array, not null, is returned.
        return Array.Empty<ResourceData>();
    }

    /// <summary>
    /// Reads the resource again through the connector, under the credential.
    /// </summary>
    public override ResourceData GetUpdatedResource(int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint)
    {
        var resourceConnector = ServiceManager.GetFeature<ITechnologyConnectorRegistry>(true, false).GetTechnologyConnector(TechnologyId).ResourceConnector;
        // The resource Uri is used as both Uri and ScanUri, and ResourceId is fixed at 1.
        var scanResource = new ScanResourceData { Uri = resource.Uri, ScanUri = resource.Uri, ClaimId = resource.ClaimId, SiteId = systemEntryPoint.SiteId, ResourceId = 1 };
        // The using declaration disposes the connection when the method returns, after
        // FillResource.
        using var resourceConnection = resourceConnector.OpenResourceConnection(ServiceManager, ResourceConnectionScope.Resources, resource.Uri, credentialId);
        // The scan resource is initialized on the open connection before FillResource reads into
        // it.
        resourceConnector.InitializeScanResource(ServiceManager, resourceConnection, scanResource);
        // The resource is passed by ref, so the returned value is whatever FillResource leaves in
        // it, possibly a different object.
        resourceConnector.FillResource(ServiceManager, resourceConnection, new ResourceScanTaskParameter { EntryPoint = systemEntryPoint }, scanResource, ref resource);
        return resource;
    }

    /// <summary>
    /// An empty credential array leaves RoutingParameterSets as an empty array.
    /// </summary>
    protected override void UpdateRoutingParameters(LoginCredentialData[] loginCredentials)
    {
        // One routing set per credential, in input order: the claim id of its account reference,
        // then the Entra ID technology id.
        RoutingParameterSets = loginCredentials.Select(loginCredential => new object[]
        {
            base.GetClaimId(new[] { loginCredential.AccountReferenceClaim }),
            TechnologyIds.EntraId,
        }).ToArray();
    }
}
