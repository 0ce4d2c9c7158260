// Stand-in for SQL Server: the claim storage in memory, in place of 019's MsSqlClaimStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Claims with their site and account references; a reference is found by its id (ignoring case, as SQL Server
    /// compares) and type. Every write that yields a claim id broadcasts "welvanix.claims.changed".
    /// </summary>
    public sealed class InMemoryClaimStorageService : InMemoryStorageService, IClaimStorage
    {
        private readonly Dictionary<int, ClaimData> claims = new Dictionary<int, ClaimData>();

        protected override string[] ServiceNames { get; } = { "welvanix.services.storage.claim" };

        public int GetClaimId(AccountReferenceData accountReference)
        {
            lock (access)
                return isRejected(accountReference) ? 0 : find(accountReference)?.Id ?? 0;
        }

        public int[] GetClaimIds(AccountReferenceData[] accountReferences)
        {
            lock (access)
                return accountReferences.Select(accountReference => find(accountReference)?.Id ?? 0).ToArray();
        }

        public int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId)
        {
            if (isRejected(accountReference))
                return 0;

            ClaimData claim;
            lock (access)
            {
                claim = find(accountReference);
                if (claim == null)
                {
                    // Ids 0 (unknown) and 1 (internal) are reserved.
                    long id;
                    while ((id = NextId("core.claims")) <= AccountReferenceData.InternalClaimId) { }
                    claim = claims[(int)id] = new ClaimData { Id = (int)id, AccountReferences = new[] { new AccountReferenceData { Id = accountReference.Id, Type = accountReference.Type } } };
                }
                claim.SiteId = siteId;
            }

            notification.BroadcastNotify("welvanix.claims.changed", new[] { claim.Id });
            return claim.Id;
        }

        public void AddClaimAccountReference(int claimId, AccountReferenceData accountReference)
        {
            if (string.IsNullOrEmpty(accountReference?.Id))
                return;

            lock (access)
            {
                if (!claims.TryGetValue(claimId, out var claim))
                    throw new KeyNotFoundException($"Claim {claimId} does not exist.");
                if (!claim.AccountReferences.Any(reference => matches(reference, accountReference)))
                    claim.AccountReferences = claim.AccountReferences.Append(new AccountReferenceData { Id = accountReference.Id, Type = accountReference.Type }).ToArray();
            }

            notification.BroadcastNotify("welvanix.claims.changed", new[] { claimId });
        }

        public ClaimData GetClaim(int claimId)
        {
            lock (access)
                return claims.TryGetValue(claimId, out var claim) ? claim : null;
        }

        public int[] GetAllClaimIds()
        {
            lock (access)
                return claims.Keys.ToArray();
        }

        public ClaimData[] GetClaims(int[] claimIds)
        {
            lock (access)
                return claimIds.Where(claims.ContainsKey).Select(claimId => claims[claimId]).ToArray();
        }

        // Null, empty and well-known claim names never reach the storage.
        private static bool isRejected(AccountReferenceData accountReference) =>
            string.IsNullOrEmpty(accountReference?.Id) || WellKnownClaims.WellKnownClaimNames.Any(name => name.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase));

        private static bool matches(AccountReferenceData a, AccountReferenceData b) =>
            a.Type == b.Type && string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);

        private ClaimData find(AccountReferenceData accountReference) =>
            claims.Values.FirstOrDefault(claim => claim.AccountReferences.Any(reference => matches(reference, accountReference)));
    }
}
