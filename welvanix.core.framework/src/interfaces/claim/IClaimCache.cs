/*
 * Feature contract for looking up and registering claims by account reference, using integer claim
 * ids. It has the same first five members as IClaimStorage, but here siteId defaults to
 * WellKnownSites.DefaultSiteId.
 */
using welvanix.core.framework.constants;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.claim
{
    public interface IClaimCache : IFeature
    {
        int GetClaimId(AccountReferenceData accountReference);
        int[] GetClaimIds(AccountReferenceData[] accountReferences);
        int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId = WellKnownSites.DefaultSiteId);
        void AddClaimAccountReference(int claimId, AccountReferenceData accountReference);
        ClaimData GetClaim(int claimId);
    }
}
