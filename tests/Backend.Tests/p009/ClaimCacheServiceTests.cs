/*
 * Counts how often ClaimCacheService reaches its storage, to show which lookups it serves from its
 * cache and which changes make it ask again.
 */
using System.Linq;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.services;
using welvanix.core.framework.services.claim;
using Xunit;

namespace Backend.Tests.p009
{
    public class ClaimCacheServiceTests
    {
        /// <summary>
        /// Every single-item method increments Calls, and the array methods go through those
        /// methods, so they count once per element; only the id "corp" maps to claim 5.
        /// </summary>
        private sealed class CountingClaimStorage : IClaimStorage
        {
            public int Calls;
            public int GetClaimId(AccountReferenceData accountReference) { Calls++; return accountReference.Id == "corp" ? 5 : 0; }
            public int[] GetClaimIds(AccountReferenceData[] accountReferences) => accountReferences.Select(GetClaimId).ToArray();
            public int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId) { Calls++; return 5; }
            public void AddClaimAccountReference(int claimId, AccountReferenceData accountReference) => Calls++;
            public ClaimData GetClaim(int claimId) { Calls++; return new ClaimData { Id = claimId }; }
            public int[] GetAllClaimIds() => new[] { 5 };
            public ClaimData[] GetClaims(int[] claimIds) => claimIds.Select(GetClaim).ToArray();
        }

        [Fact]
        public void FoundClaimsAreAskedOnceAndChangedClaimsAgain()
        {
            var storage = new CountingClaimStorage();
            var serviceManager = new ServiceManager(new ClaimCacheService(storage));
            serviceManager.RunServices(RunLevel.Run);
            var claimCache = serviceManager.GetFeature<IClaimCache>();

            Assert.Equal(5, claimCache.GetClaimId(new AccountReferenceData { Id = "corp" }));
            // Trace: the first lookup of "corp" is call 1; "CORP" is answered from the cache, so
            // ids match regardless of case; "unknown" is call 2; asking for it again is call 3, so
            // a 0 result is not cached.
            Assert.Equal(new[] { 5, 0 }, claimCache.GetClaimIds(new[] { new AccountReferenceData { Id = "CORP" }, new AccountReferenceData { Id = "unknown" } }));
            Assert.Equal(0, claimCache.GetClaimId(new AccountReferenceData { Id = "unknown" }));
            Assert.Equal(3, storage.Calls);

            // The two GetClaim(5) calls cost one storage call (4), the added reference is call 5,
            // and the following GetClaim is call 6, so adding a reference drops the cached claim.
            claimCache.GetClaim(5);
            claimCache.GetClaim(5);
            claimCache.AddClaimAccountReference(5, new AccountReferenceData { Id = "corp.example" });
            claimCache.GetClaim(5);
            Assert.Equal(6, storage.Calls);
            serviceManager.RunServices(RunLevel.Terminate);
        }
    }
}
