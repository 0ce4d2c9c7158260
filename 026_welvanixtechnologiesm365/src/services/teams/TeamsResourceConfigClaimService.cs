using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.technologies.core.services.claims;
using welvanix.technologies.core.data.configuration;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.interfaces.logging;
using welvanix.technologies.m365.interfaces;
using System;
using System.Linq;

namespace welvanix.technologies.m365.services.teams;

/// <summary>
/// Gives the scanner one root entry per tenant for Teams; the tree has no further levels.
/// </summary>
public sealed class TeamsResourceConfigClaimService : TechnologyResourceConfigService
{
	/// <summary>
	/// This literal matches the 5 written into each routing parameter set below, so the two must
	/// change together.
	/// </summary>
	public override int TechnologyId { get; } = 5;
    
	[InjectedService(RunLevel.Load)]
	private IMicrosoft365? m365Service;

    public override object[][]? RoutingParameterSets { get; set; }

    public override ResourceData[] GetRootResources(int credentialId, string? filter)
	{
		// Authorize is called only to read the tenant name, which serves as both Uri and Name of
		// the root.
		var rootTenant = m365Service!.Authorize(credentialId).GetTenantName();
        return [
            new()
            {
                // The -1 ids and 0 resource id mark an entry that is not yet stored or tied to a
                // scan.
                ResourceReferenceId = -1L,
                TechnologyId = this.TechnologyId,
                SystemEntryPointId = -1,
                ScanId = -1,
                ParentResourceId = -1,
                ResourceId = 0,
                Uri = rootTenant,
                ObjectType = (int)Microsoft365ObjectType.DirectoryRoot,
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

    protected override void UpdateRoutingParameters(LoginCredentialData[] loginCredentials)
    {
        // One set per credential: the account's claim id followed by the technology id.
        this.RoutingParameterSets =
        [
            .. loginCredentials.Select(loginCredential => new object[]
            {
                GetClaimId(loginCredential.AccountReferenceClaim),
                5
            })
        ];
    }
}
