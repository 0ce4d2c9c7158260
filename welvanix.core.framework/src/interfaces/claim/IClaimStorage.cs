/*
 * Feature contract that maps account references to integer claim ids and loads claim data. Besides
 * the members it shares with IClaimCache, it adds bulk reads of all ids and of several claims at
 * once. The attribute gives it the expression standard variable name services.storages.Claim.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.claim
{
    [ExpressionStandardVariable("services.storages.Claim")]
    public interface IClaimStorage : IFeature
    {
        int GetClaimId(AccountReferenceData accountReference);
        int[] GetClaimIds(AccountReferenceData[] accountReferences);
        /// <summary>
        /// Unlike IClaimCache, siteId has no default here, so every caller must pass one.
        /// </summary>
        int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId);
        void AddClaimAccountReference(int claimId, AccountReferenceData accountReference);
        ClaimData GetClaim(int claimId);

        int[] GetAllClaimIds();
        ClaimData[] GetClaims(int[] claimIds);
    }
}
