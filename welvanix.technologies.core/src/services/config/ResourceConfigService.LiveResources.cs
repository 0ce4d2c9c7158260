/*
 * Serves live resource browsing: the entry points of a system become root resources, and resources
 * already shown are read again. Both methods map a credential to a claim id; GetUpdatedResource
 * falls back to the claim of the host's name when the credential yields none, then keeps only the
 * resources the claims reader returns.
 */
using System.Linq;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.services.config
{
    public sealed partial class ResourceConfigService
    {
        /// <summary>
        /// The entry points of a system as root resources, each on the claim of its credential.
        /// </summary>
        public ResourceData[] GetSystemEntryPointResources(int userId, LiveRootSystemEntryPointQueryData query)
        {
            LogDebug($"GetSystemEntryPointResources - User {userId}, System {query.SystemId}");
            // A null entry point list counts as empty. Every root gets object type 0x40000000, the
            // container bit alone, and is flagged as having container children so it can be
            // expanded.
            var resources = (systemStorage.GetSystemSystemEntryPoints(query.SystemId) ?? new SystemEntryPointData[0])
                .Select(systemEntryPoint => new ResourceData
                {
                    Uri = systemEntryPoint.Uri,
                    Name = systemEntryPoint.Name,
                    TechnologyId = systemEntryPoint.TechnologyId,
                    SystemEntryPointId = systemEntryPoint.Id,
                    ClaimId = getCredentialClaimId(systemEntryPoint.CredentialId),
                    ObjectType = 0x40000000,
                    HasChildren = true,
                    HasContainerChildren = true,
                }).ToArray();
            // Paging runs after every entry point has been mapped, so each call builds the full
            // list first.
            return getPagedResult(resources, query.Paging);
        }

        /// <summary>
        /// Reads each resource again through the claim of the credential (or the host claim);
        /// resources that cannot be read are left out.
        /// </summary>
        public ResourceData[] GetUpdatedResource(LiveResourcesUpdateData resourcesUpdate)
        {
            var claimId = getCredentialClaimId(resourcesUpdate.CredentialId);
            // A zero or negative id counts as no claim.
            if (claimId <= 0)
            {
                claimId = claimCache.GetClaimId(environment.HostName.ToAccountReference(AccountReferenceTypes.NameType));
            }
            // A null resource list yields an empty array, and each resource looks up its own entry
            // point by its SystemEntryPointId.
            return (resourcesUpdate.Resources ?? new ResourceData[0])
                .Select(resource => claimsResourceConfig.GetUpdatedResource(claimId, resource.TechnologyId, resourcesUpdate.CredentialId, resource, systemStorage.GetSystemEntryPoint(resource.SystemEntryPointId)))
                .Where(resource => resource != null)
                .ToArray();
        }
    }
}
