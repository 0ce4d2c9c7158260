/*
 * Two concurrent maps sit in front of the claim storage: one from account key to claim id, one
 * from claim id to claim. Reads fill them on a miss. Writes go to storage and drop the cached
 * claim. A ClaimsChanged notification, registered in Load and removed in Exit, drops both the
 * claim and every key mapped to its id.
 */
using welvanix.core.framework.constants;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.communication;
using System.Collections.Concurrent;
using System.Linq;

namespace welvanix.core.framework.services.claim
{
    /// <summary>
    /// Caches claim ids and claims in front of a claim storage: the one given, else the claim storage
    /// feature (usually remote). A claims-changed notice drops the claims it names.
    /// </summary>
    public sealed class ClaimCacheService : Service, IClaimCache
    {
        /// <summary>
        /// Keyed by getKey, so lookups ignore the case of the account id.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> claimIds = new ConcurrentDictionary<string, int>();
        private readonly ConcurrentDictionary<int, ClaimData> claims = new ConcurrentDictionary<int, ClaimData>();
        private IClaimStorage claimStorage;
        /// <summary>
        /// Stays 0 when no notification feature was found in Load.
        /// </summary>
        private long claimsChangedHandlerId;

        public ClaimCacheService(IClaimStorage claimStorage = null)
        {
            this.claimStorage = claimStorage;
        }

        /// <summary>
        /// Resolved through the service manager on first use when the constructor got null, then
        /// kept.
        /// </summary>
        private IClaimStorage storage => claimStorage ??= ServiceManager.GetFeature<IClaimStorage>();

        public int GetClaimId(AccountReferenceData accountReference)
        {
            var key = getKey(accountReference);
            if (claimIds.TryGetValue(key, out var claimId))
                return claimId;
            claimId = storage.GetClaimId(accountReference);
            // 0 means not found; it is not kept, as the claim may be added later.
            if (claimId != 0)
                claimIds[key] = claimId;
            return claimId;
        }

        public int[] GetClaimIds(AccountReferenceData[] accountReferences)
        {
            // Cached ids are filled in first, with 0 marking a miss. For three references where
            // only the second is cached, result is [0, 17, 0] and missing is [0, 2].
            var result = accountReferences.Select(accountReference => claimIds.TryGetValue(getKey(accountReference), out var claimId) ? claimId : 0).ToArray();
            var missing = Enumerable.Range(0, result.Length).Where(i => result[i] == 0).ToArray();
            if (missing.Length == 0)
                return result;
            // One storage call fetches every miss. storedIds is read by position, so its order
            // must match the missing references.
            var storedIds = storage.GetClaimIds(missing.Select(i => accountReferences[i]).ToArray());
            for (var i = 0; i < missing.Length; i++)
            {
                result[missing[i]] = storedIds[i];
                if (storedIds[i] != 0)
                    claimIds[getKey(accountReferences[missing[i]])] = storedIds[i];
            }
            return result;
        }

        public int AddOrUpdateClaim(AccountReferenceData accountReference, int siteId)
        {
            var claimId = storage.AddOrUpdateClaim(accountReference, siteId);
            // The cached claim is dropped so that the next GetClaim reads the updated one from
            // storage.
            claims.TryRemove(claimId, out _);
            return claimId;
        }

        public void AddClaimAccountReference(int claimId, AccountReferenceData accountReference)
        {
            storage.AddClaimAccountReference(claimId, accountReference);
            claims.TryRemove(claimId, out _);
        }

        public ClaimData GetClaim(int claimId)
        {
            if (claims.TryGetValue(claimId, out var claim))
                return claim;
            claim = storage.GetClaim(claimId);
            // A null claim is not cached, so an unknown id goes to storage again on every call.
            if (claim != null)
                claims[claimId] = claim;
            return claim;
        }

        protected override void Load()
        {
            base.Load();
            // The notification feature is optional. Without it, cached entries are dropped only by
            // this service's own writes.
            claimsChangedHandlerId = ServiceManager.GetFeature<INotification>(false)?.RegisterNotifyHandler<int[]>(FrameworkNotifyMessages.ClaimsChanged, removeClaims) ?? 0;
        }

        protected override void Exit()
        {
            ServiceManager.GetFeature<INotification>(false)?.UnregisterNotifyHandler(claimsChangedHandlerId);
            base.Exit();
        }

        /// <summary>
        /// A null array is ignored. Each id costs a scan of the whole id map to find the keys
        /// pointing to it.
        /// </summary>
        private void removeClaims(int[] changedClaimIds)
        {
            foreach (var claimId in changedClaimIds ?? new int[0])
            {
                claims.TryRemove(claimId, out _);
                foreach (var entry in claimIds.Where(entry => entry.Value == claimId).ToArray())
                    claimIds.TryRemove(entry.Key, out _);
            }
        }

        private static string getKey(AccountReferenceData accountReference)
        {
            // Joins type and id with a colon and upper-cases the id. A null id leaves only the
            // type and the colon.
            return accountReference.Type + ":" + accountReference.Id?.ToUpperInvariant();
        }
    }
}
