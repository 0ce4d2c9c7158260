// Stand-in for SQL Server: the credential storage in memory, in place of 019's MsSqlCredentialStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.security;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Login credentials keyed by account reference id, type and claim (the claim does not count for SIDs and GUIDs).
    /// Changes broadcast "welvanix.credential.changed" with "claim\id", or the id alone when there is no claim.
    /// </summary>
    public sealed class InMemoryCredentialStorageService : InMemoryStorageService, ICredentialStorage
    {
        private readonly Dictionary<int, LoginCredentialData> credentials = new Dictionary<int, LoginCredentialData>();

        protected override string[] ServiceNames { get; } = { "welvanix.services.storage.credential" };

        public int AddOrUpdateCredential(LoginCredentialData loginCredential)
        {
            int id;
            lock (access)
            {
                id = GetCredentialId(loginCredential.AccountReferenceId, loginCredential.AccountReferenceType, loginCredential.AccountReferenceClaim);
                var stored = id > 0 ? credentials[id] : null;
                if (stored == null)
                    id = (int)NextId("core.credentials");
                credentials[id] = new LoginCredentialData
                {
                    AccountReferenceId = loginCredential.AccountReferenceId,
                    AccountReferenceType = loginCredential.AccountReferenceType,
                    AccountReferenceClaim = loginCredential.AccountReferenceClaim,
                    DisplayName = loginCredential.DisplayName ?? $"{loginCredential.AccountReferenceClaim}\\{loginCredential.AccountReferenceId}",
                    Properties = loginCredential.Properties,
                    // An update without a password keeps the stored one.
                    Password = loginCredential.Password ?? stored?.Password
                };
            }

            notification.BroadcastNotify("welvanix.credential.changed", key(loginCredential));
            return id;
        }

        public void DeleteCredential(int credentialId)
        {
            LoginCredentialData credential;
            lock (access)
            {
                if (!credentials.TryGetValue(credentialId, out credential))
                    return;
                credentials.Remove(credentialId);
            }

            notification.BroadcastNotify("welvanix.credential.changed", key(credential));
        }

        public int GetCredentialCount()
        {
            lock (access)
                return credentials.Count;
        }

        public LoginCredentialData[] GetSiteCredentials(int siteId)
        {
            var claimCache = ServiceManager.GetFeature<IClaimCache>();
            return GetCredentials().Where(credential => claimCache.GetClaim(credential.AccountReferenceClaim.GetClaimId(ServiceManager))?.SiteId == siteId).ToArray();
        }

        public LoginCredentialData[] GetCredentials()
        {
            lock (access)
                return credentials.Values.ToArray();
        }

        public LoginCredentialData GetCredential(int credentialId)
        {
            lock (access)
                return credentials.TryGetValue(credentialId, out var credential) ? credential : null;
        }

        public int GetCredentialId(string accountReferenceId, int accountReferenceType, string accountReferenceClaim)
        {
            lock (access)
                return credentials.FirstOrDefault(entry => entry.Value.AccountReferenceType == accountReferenceType
                    && string.Equals(entry.Value.AccountReferenceId, accountReferenceId, StringComparison.OrdinalIgnoreCase)
                    && (AccountReferenceTypes.GuidSidAccountReferenceTypes.Contains(accountReferenceType)
                        || string.Equals(entry.Value.AccountReferenceClaim ?? string.Empty, accountReferenceClaim ?? string.Empty, StringComparison.OrdinalIgnoreCase))).Key is var id && id > 0 ? id : -1;
        }

        public PasswordData GetCredentialPassword(int credentialId) => GetCredential(credentialId)?.Password;

        private static string key(LoginCredentialData credential) =>
            string.IsNullOrEmpty(credential.AccountReferenceClaim) ? credential.AccountReferenceId : credential.AccountReferenceClaim + "\\" + credential.AccountReferenceId;
    }
}
