using welvanix.core.framework.constants.services;
using welvanix.core.framework.exceptions;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.security.impersonation;
using welvanix.core.framework.attributes;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;

namespace welvanix.core.framework.services.security.authorities
{
    public sealed class WindowsAuthorityService : Service, IWindowsAuthority
    {
        /// <summary>
        /// Guards userTokenCache, tokenKeys, uncachedTokens and passwordHashes, which must change
        /// together so a token never stays mapped to a key that has been removed.
        /// </summary>
        private readonly object access = new object();
        private readonly Dictionary<string, TokenCacheEntry> userTokenCache = new Dictionary<string, TokenCacheEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse lookup used by Logout, which receives only the handle.
        /// </summary>
        private readonly Dictionary<IntPtr, string> tokenKeys = new Dictionary<IntPtr, string>();
        /// <summary>
        /// Handles issued when useLoginCache is false; they are closed on their first Logout.
        /// </summary>
        private readonly HashSet<IntPtr> uncachedTokens = new HashSet<IntPtr>();
        private readonly Dictionary<string, byte[]> passwordHashes = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A random key is created per instance, so stored hashes can only be compared within this
        /// instance's lifetime.
        /// </summary>
        private readonly byte[] passwordHashKey = createPasswordHashKey();
        private readonly SecurityPermission unmanagedCodePermission = new SecurityPermission(SecurityPermissionFlag.UnmanagedCode);
        /// <summary>
        /// Stays 0 when no INotification feature was available in Load.
        /// </summary>
        private long credentialInvalidatedHandlerId;
        private long credentialChangedHandlerId;
        [InjectedService(RunLevel.Load)] private ICipher cipher;
        [InjectedService(RunLevel.Load)] private ICurrentTime currentTime;
        [InjectedService(RunLevel.Load)] private IEnvironment environment;
        [InjectedService(RunLevel.Load)] private IApplicationConfiguration applicationConfiguration;

        public IntPtr Login(string userDomainName, string userName, string userPassword, int loginType, Boolean invalidateWrongCredential, Boolean useLoginCache)
        {
            try
            {
                if (String.IsNullOrEmpty(userName))
                {
                    throw new ArgumentException("userName");
                }

                // For the process's own account with no password, IntPtr.Zero is returned; it sits
                // in no map, so a later Logout of it does nothing.
                if (environment.UserName.Equals(userName, System.StringComparison.OrdinalIgnoreCase) && environment.UserDomainName.Equals(userDomainName, System.StringComparison.OrdinalIgnoreCase))
                {
                    //hosted by windows-service itself
                    if (String.IsNullOrEmpty(userPassword) == true)
                        return IntPtr.Zero;
                }

                if (String.IsNullOrEmpty(userPassword))
                {
                    throw new ArgumentException("userPassword");
                }

                System.DateTime nowUtc = currentTime.GetCurrentUtcTime();
                unmanagedCodePermission.Demand();
                // For domain "CORP" and user "alice" the key is "CORP\alice"; an empty domain
                // gives "\alice". Cache lookups ignore case.
                string key = userDomainName + "\\" + userName;
                lock (access)
                {
                    TokenCacheEntry tokenCacheEntry;
                    if (userTokenCache.TryGetValue(key, out tokenCacheEntry) == false)
                    {
                        tokenCacheEntry = createUserToken(userDomainName, userName, userPassword, loginType, nowUtc, invalidateWrongCredential);
                        if (useLoginCache)
                        {
                            LogDebug("Add User Token Cache: " + userDomainName + "\\" + userName);
                            userTokenCache.Add(key, tokenCacheEntry);
                            tokenKeys.Add(tokenCacheEntry.Token, key);
                            passwordHashes[key] = computePasswordHash(userPassword);
                        }
                        else
                        {
                            LogDebug("No Token Cache: " + userDomainName + "\\" + userName);
                            uncachedTokens.Add(tokenCacheEntry.Token);
                        }
                    }
                    else if (tokenCacheEntry.IsOutdated(nowUtc) && tokenCacheEntry.IsReferenced == false)
                    {
                        LogDebug("Remove User Token Cache: " + userDomainName + "\\" + userName);
                        userTokenCache.Remove(key);
                        tokenKeys.Remove(tokenCacheEntry.Token);
                        passwordHashes.Remove(key);

                        tokenCacheEntry.Dispose();
                        // Monitor locks are re-entrant, so this call runs inside the held lock;
                        // with the entry removed it takes the cache-miss branch and logs on again.
                        return Login(userDomainName, userName, userPassword, loginType, invalidateWrongCredential, useLoginCache);
                    }
                    else if (passwordMatches(key, userPassword) == false)
                    {
                        TokenCacheEntry verifiedEntry = createUserToken(userDomainName, userName, userPassword, loginType, nowUtc, invalidateWrongCredential);
                        passwordHashes[key] = computePasswordHash(userPassword);
                        // A referenced entry cannot be replaced because its holders still need the
                        // old handle to be found by Logout; the new token is then discarded, but
                        // the hash was already updated, so the next call with this password
                        // matches.
                        if (tokenCacheEntry.IsReferenced == false)
                        {
                            tokenKeys.Remove(tokenCacheEntry.Token);
                            tokenCacheEntry.Dispose();
                            tokenCacheEntry = verifiedEntry;
                            userTokenCache[key] = tokenCacheEntry;
                            tokenKeys.Add(tokenCacheEntry.Token, key);
                        }
                        else
                        {
                            verifiedEntry.Dispose();
                        }
                    }

                    // Every successful return adds one reference, so each Login needs its own
                    // Logout.
                    tokenCacheEntry.IncrementReferenceCounter();
                    return tokenCacheEntry.Token;
                }
            }
            catch (Exception ex)
            {
                LogDiagnostic(string.Format("Error during login user {0}\\{1}: {2}", userDomainName, userName, ex));
                throw;
            }
        }

        public void Logout(IntPtr token)
        {
            lock (access)
            {
                if (tokenKeys.TryGetValue(token, out var key) && userTokenCache.TryGetValue(key, out var cacheEntry))
                {
                    // The entry stays cached for reuse until both conditions hold; an entry that
                    // is not yet outdated survives a count of zero and can be expired later by
                    // Login.
                    if (cacheEntry.DecrementReferenceCounter() && cacheEntry.IsOutdated(currentTime.GetCurrentUtcTime()))
                    {
                        userTokenCache.Remove(key);
                        tokenKeys.Remove(token);
                        passwordHashes.Remove(key);

                        Win32.CloseHandle(token);
                    }
                }
                else if (uncachedTokens.Remove(token))
                {
                    Win32.CloseHandle(token);
                }
            }
        }

  

        protected override void Load()
        {
            base.Load();
            
            // GetFeature is called with false and may return null, in which case the handler id
            // falls back to 0.
            credentialInvalidatedHandlerId = ServiceManager.GetFeature<INotification>(false)?.RegisterNotifyHandler<string>("welvanix.credential.invalidated", removeTokenCacheEntry) ?? 0;
            credentialChangedHandlerId = ServiceManager.GetFeature<INotification>(false)?.RegisterNotifyHandler<string>("welvanix.credential.changed", removeTokenCacheEntry) ?? 0;
        }

        protected override void Exit()
        {
            // Handlers are removed before base.Exit runs.
            ServiceManager.GetFeature<INotification>(false)?.UnregisterNotifyHandler(credentialChangedHandlerId);
            ServiceManager.GetFeature<INotification>(false)?.UnregisterNotifyHandler(credentialInvalidatedHandlerId);

            base.Exit();
        }

        private void removeTokenCacheEntry(string userName)
        {
            lock (access)
            {
                if (userTokenCache.TryGetValue(userName, out var cacheEntry))
                {
                    LogInfo("Remove User Token Cache: " + userName);
                    userTokenCache.Remove(userName);
                    tokenKeys.Remove(cacheEntry.Token);
                    passwordHashes.Remove(userName);

                    cacheEntry.Dispose();
                }
            }
        }

        private static byte[] createPasswordHashKey()
        {
            // 32 bytes, the block size HMAC-SHA256 uses for its key.
            var hashKey = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(hashKey);
            }
            return hashKey;
        }

        private byte[] computePasswordHash(string password)
        {
            // Keyed hashing means passwordHashes never holds a plain hash of a password.
            using (var hmac = new HMACSHA256(passwordHashKey))
            {
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(password));
            }
        }

        private bool passwordMatches(string key, string password)
        {
            if (passwordHashes.TryGetValue(key, out var expected) == false)
                return false;

            var actual = computePasswordHash(password);
            // Differences are accumulated with no early exit, so timing does not depend on where
            // the bytes first differ. For two 32-byte hashes the length term is 0 and only the
            // byte XORs count; unequal lengths make the result nonzero on their own.
            int difference = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length && i < actual.Length; i++)
            {
                difference |= expected[i] ^ actual[i];
            }
            return difference == 0;
        }

        /// <summary>
        /// Returns a new entry holding a duplicated token, or throws LogonUserException when the
        /// logon or the duplication fails; the handle from LogonUser itself is always closed in the
        /// finally block.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        private TokenCacheEntry createUserToken(string domainName, string userName, string password, int loginType, DateTime now, bool invalidateWrongCredential)
        {
            Boolean diagnosticLog = false;
            IntPtr userTokenWin32 = IntPtr.Zero;

            try
            {
                // Detailed logging is off unless the configuration handler exists and this key is
                // set to true.
                diagnosticLog = (applicationConfiguration as IConfigurationHandler)?.GetValue<bool>("diagnostics.classes.WindowsAuthorityService.createUserToken.logDetails", false) ?? false;
                if (diagnosticLog)
                {
                    LogDiagnostic("WindowsAuthorityService.createUserToken: Try login for user " + domainName + "\\" + userName + " ...");
                }

                int lastErrorNumber;
                Win32Exception lastWin32Exception;
                // The stored password is passed through GetPasswordClearText with the injected
                // cipher before logon. The callback forwards the wrapper's messages only when
                // detailed logging is on.
                var loginResultSuccessfull = Win32.LogonUser(userName, domainName, password.GetPasswordClearText(cipher), loginType, (string logMessage) => { if (diagnosticLog) LogDiagnostic("Win32.LogonUser(" + domainName + "\\" + userName + "): " + logMessage); }, out userTokenWin32, out lastErrorNumber);

                if (loginResultSuccessfull)
                {
                    if (diagnosticLog)
                    {
                        LogDiagnostic("WindowsAuthorityService.createUserToken: Login for user " + domainName + "\\" + userName + " succeeded");
                    }

                    // The duplicate is what the cache and callers own; the original handle is
                    // released below.
                    if (Win32.DuplicateToken(userTokenWin32, 2, out var userToken))
                        return new TokenCacheEntry(userToken, now);

                    // The error is read right after the failed call, before any logging can change
                    // it.
                    lastWin32Exception = new Win32Exception(Marshal.GetLastWin32Error());

                    if (diagnosticLog)
                    {
                        LogDiagnostic(string.Format("WindowsAuthorityService.createUserToken: Token-duplication for user {0}\\{1} failed with error code {2} ({3})", domainName, userName, lastWin32Exception.NativeErrorCode, lastWin32Exception.Message));
                    }

                    LogError(string.Format("Error {0} while duplicating token: {1}", lastWin32Exception.NativeErrorCode, lastWin32Exception.Message));
                }
                else
                {
                    lastWin32Exception = new Win32Exception(lastErrorNumber);

                    if (diagnosticLog)
                    {
                        LogDiagnostic(string.Format("WindowsAuthorityService.createUserToken: Login for user {0}\\{1} failed with error code {2} ({3})", domainName, userName, lastWin32Exception.NativeErrorCode, lastWin32Exception.Message));
                    }

                    LogError(string.Format("Error {0} while logon '{1}\\{2}' with Password-Length '{3}': {4}", lastWin32Exception.NativeErrorCode, domainName, userName, password.Length, lastWin32Exception.Message));
                }

                //trigger wrong credential events: needed for components which cache credentials for current user
                if (loginResultSuccessfull == false)
                {
                    // Broadcasts only when the caller asked for invalidation and the service
                    // manager is at or below the Run level. This service also handles the topic
                    // through removeTokenCacheEntry.
                    if (invalidateWrongCredential && ServiceManager.CurrentRunLevel <= RunLevel.Run)
                    {
                        //wrong credential-format (87) doesn't need invalidation events
                        if (lastErrorNumber != 87)
                        {
                            ServiceManager.GetFeature<INotification>(false)?.BroadcastNotify("welvanix.credential.invalidated", string.IsNullOrEmpty(domainName) ? userName : domainName + "\\" + userName);
                        }
                    }
                }

                // Reached after a failed logon and after a failed duplication alike, so no path
                // leaves this method without a result or an exception.
                throw new LogonUserException(domainName + "\\" + userName, lastWin32Exception.Message, lastWin32Exception.NativeErrorCode);
            }
            catch (Exception ex)
            {
                LogDiagnostic(string.Format("Error during login user {0}\\{1}: {2}", domainName, userName, ex));
                throw;
            }
            finally
            {
                // Runs on success too, since only the duplicate leaves this method.
                if (userTokenWin32 != IntPtr.Zero)
                {
                    Win32.CloseHandle(userTokenWin32);
                }
            }
        }
    }
}
