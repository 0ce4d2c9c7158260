/*
 * Supplies the Teams technology's resource tree and claim routing to the configuration framework.
 * The root is a single synthetic entry named after the tenant that the injected Microsoft 365
 * service reports for the credential, and no children are listed below it. A single resource is
 * refreshed by running it through the registered technology connector. Routing parameter sets are
 * rebuilt with one entry per login credential.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.technologies.core.services.claims;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.data.configuration;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.interfaces.logging;
using welvanix.technologies.m365.interfaces;
using System;
using System.Linq;

namespace welvanix.technologies.m365.services.teams;

public sealed class TeamsResourceConfigClaimService : TechnologyResourceConfigService
{
	public override int TechnologyId { get; } = 5;
    
	/// <summary>
	/// Filled by injection at the Load run level; the ! in GetRootResources relies on that having
	/// happened first.
	/// </summary>
	[InjectedService(RunLevel.Load)]
	private IMicrosoft365? m365Service;

    public override object[][]? RoutingParameterSets { get; set; }

    public override ResourceData[] GetRootResources(int credentialId, string? filter)
	{
		// Authorizes with the credential id, and the tenant name becomes the root's Uri, its Name
		// and part of its description.
		var rootTenant = m365Service!.Authorize(credentialId).GetTenantName();
        return [
            new()
            {
                // The ids are fixed at -1 with ResourceId 0 and Depth 0, and the entry declares
                // container children but no document children.
                ResourceReferenceId = -1L,
                TechnologyId = this.TechnologyId,
                SystemEntryPointId = -1,
                ScanId = -1,
                ParentResourceId = -1,
                ResourceId = 0,
                Uri = rootTenant,
                ObjectType = 1073741825,
                Name = rootTenant,
                Acl = null,
                AclFlags = 0L,
                AclId = -1,
                ChildrenAclFlags = 0L,
                Depth = 0,
                Description = "Microsoft Teams ID root entry for " + rootTenant,
                Warnings = null,
                Errors = null,
                HasContainerChildren = true,
                HasDocumentChildren = false,
                Properties = null
            }
		];
    }

    public override ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource)
    {
		return [];
    }

    /// <summary>
    /// Reads the resource again through the connector, under the credential.
    /// </summary>
    public override ResourceData GetUpdatedResource(int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint)
    {
        // Looks up the resource connector registered under this service's TechnologyId.
        var resourceConnector = ServiceManager.GetFeature<ITechnologyConnectorRegistry>(true, false).GetTechnologyConnector(TechnologyId).ResourceConnector;
        // The scan wrapper uses the resource Uri for both Uri and ScanUri, and carries the
        // resource's claim and the entry point's site.
        var scanResource = new ScanResourceData { Uri = resource.Uri, ScanUri = resource.Uri, ClaimId = resource.ClaimId, SiteId = systemEntryPoint.SiteId, ResourceId = 1 };
        // The connection is disposed when the method returns, and initialization must run on it
        // before FillResource.
        using var resourceConnection = resourceConnector.OpenResourceConnection(ServiceManager, ResourceConnectionScope.Resources, resource.Uri, credentialId);
        resourceConnector.InitializeScanResource(ServiceManager, resourceConnection, scanResource);
        // FillResource receives resource by ref, so the method returns whatever the connector left
        // in that variable.
        resourceConnector.FillResource(ServiceManager, resourceConnection, new ResourceScanTaskParameter { EntryPoint = systemEntryPoint }, scanResource, ref resource);
        return resource;
    }

    protected override void UpdateRoutingParameters(LoginCredentialData[] loginCredentials)
    {
        // One set per credential: the claim id computed from that credential's account reference
        // claim, followed by 5, the same value as TechnologyId.
        this.RoutingParameterSets =
        [
            .. loginCredentials.Select(loginCredential => new object[]
            {
                GetClaimId(new[] { loginCredential.AccountReferenceClaim }),
                5
            })
        ];
    }
}
