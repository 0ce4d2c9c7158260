/*
 * Answers live resource browsing queries by choosing the claim to run them under and paging the
 * resources returned. The claim comes from the query's credential, looked up once per credential
 * id and cached. When the credential has no claim, the claim of the local host name is used
 * instead. If the call under the chosen claim throws, it is retried under the host claim. Results
 * are sorted by name before paging.
 */
#region Using Directives

using System;
using System.Collections.Concurrent;
using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.config;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.core.framework.constants.security;

#endregion

namespace welvanix.technologies.core.services.config
{
    public sealed partial class ResourceConfigService : Service, IResourceConfig
    {
        #region Private & Protected Fields

        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage;
        [InjectedService(RunLevel.Startup)]
        private ICredentialStorage credentialStorage;
        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache;
        [InjectedService(RunLevel.Startup)]
        private IClaimsResourceConfig claimsResourceConfig;
        [InjectedService(RunLevel.Load)]
        private IEnvironment environment;

        /// <summary>
        /// Maps credential ids to claim ids. Values are cached for the life of the service,
        /// including claim ids of 0 or less.
        /// </summary>
        private readonly ConcurrentDictionary<int, int> credentialClaimIds = new ConcurrentDictionary<int, int>();

        #endregion

        #region Public Functions

        public ResourceData[] GetRootResources(LiveRootResourcesQueryData query)
        {
            var credentialClaimId = getCredentialClaimId(query.CredentialId);
            // The host claim is looked up on every call, even when the credential claim is used.
            var hostClaimId = claimCache.GetClaimId(environment.HostName.ToAccountReference(AccountReferenceTypes.NameType));
            // With credential claim 0 and host claim 7, the query runs under claim 7.
            if (credentialClaimId <= 0)
            {
                credentialClaimId = hostClaimId;
            }
            // When both claims are 0 or less, nothing is queried; a warning is logged and null is
            // returned.
            if (credentialClaimId > 0)
            {
                try
                {
                    var resources = claimsResourceConfig.GetRootResources(credentialClaimId, query.TechnologyId, query.CredentialId, query.Filter);
                    return getPagedResult(resources, query.Paging);
                }
                catch (Exception)
                {
                    try
                    {
                        // The retry runs under the host claim. If the credential claim already was
                        // the host claim, the same call is repeated.
                        var hostResources = claimsResourceConfig.GetRootResources(hostClaimId, query.TechnologyId, query.CredentialId, query.Filter);
                        return getPagedResult(hostResources, query.Paging);
                    }
                    catch (Exception hostEx)
                    {
                        // A failure of the retry is logged and returned as null instead of being
                        // thrown.
                        LogError(hostEx.Message);
                        return null;
                    }
                }
            }
            LogWarning($"GetRootResources - Wrong ClaimId for CredentialId: '{query.CredentialId}' - Technology {query.TechnologyId}");
            return null;
        }

        public ResourceData[] GetChildrenResources(LiveChildrenResourcesQueryData query)
        {
            var credentialClaimId = getCredentialClaimId(query.CredentialId);
            var hostClaimId = claimCache.GetClaimId(environment.HostName.ToAccountReference(AccountReferenceTypes.NameType));


            if (credentialClaimId <= 0)
            {
                credentialClaimId = hostClaimId;
            }
            if (credentialClaimId > 0)
            {
                try
                {
                    var res = claimsResourceConfig.GetChildrenResources(credentialClaimId, query.TechnologyId, query.CredentialId, query.ParentResource);
                    return getPagedResult(res, query.Paging);
                }
                catch
                {
                    // Unlike GetRootResources, an exception from this host-claim retry propagates
                    // to the caller.
                    var res = claimsResourceConfig.GetChildrenResources(hostClaimId, query.TechnologyId, query.CredentialId, query.ParentResource);
                    return getPagedResult(res, query.Paging);
                }
            }
            // No warning is logged here when neither claim is above 0.
            return null;
        }

        private int getCredentialClaimId(int credentialId)
        {
            // Under concurrent calls for the same id, GetOrAdd may run the factory more than once,
            // but only one result is stored.
            return credentialClaimIds.GetOrAdd(credentialId, cid =>
            {
                // The credential's AccountReferenceClaim string is turned into a name-type
                // reference for the claim lookup.
                var ar = credentialStorage.GetCredential(cid).AccountReferenceClaim.ToAccountReference(AccountReferenceTypes.NameType);
                var claimId = claimCache.GetClaimId(ar);
                LogDebug($"ClaimId for {ar} = {claimId}");
                return claimId;
            });
        }

        private ResourceData[] getPagedResult(ResourceData[] result, QueryResultPagingData paging)
        {
            if (result == null)
            {
                return null;
            }
            // Without paging, everything is returned: StartIndex 0 and Count int.MaxValue.
            int startIndex = paging?.StartIndex ?? 0;
            int count = paging?.Count ?? int.MaxValue;
            // For names C, A and B with StartIndex 1 and Count 1, the result is [B].
            var pagedResult = result.OrderBy(resource => resource.Name).Skip(startIndex).Take(count).ToArray();
            return pagedResult;
        }

        #endregion
    }
}
