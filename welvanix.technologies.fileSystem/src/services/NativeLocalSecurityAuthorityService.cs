using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.delegates;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.fileSystem.data;

namespace welvanix.technologies.fileSystem.services
{
    /// <summary>
    /// The native local security authority service object
    /// </summary>
    [ObserveMethodCalls(60)]
    public sealed class NativeLocalSecurityAuthorityService : Service, ILocalSecurityAuthority, IFeature
    {
        /// <summary>
        /// The current time
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;
        /// <summary>
        /// The claim cache object
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache;
        /// <summary>
        /// The well-known account detection object, taken when first needed: the programs that only check
        /// credentials have none
        /// </summary>
        private IWellKnownAccountDetector wellKnownAccountDetector;
        /// <summary>
        /// The domain collection
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IDomainCollection domainCollection;
        /// <summary>
        /// The domain controller names
        /// </summary>
        private readonly List<string> domainControllerNames = new List<string>();
        /// <summary>
        /// The last time the domain controller names were read
        /// </summary>
        private DateTime lastReadTime = DateTime.MinValue;
        /// <summary>
        /// Determines whether the specified server is a domain controller
        /// </summary>
        /// <param name="serverName">
        /// Name of the server
        /// </param>
        /// <returns>
        /// True, if the server is a domain controller otherwise false
        /// </returns>
        public bool IsDomainController(string serverName)
        {
            try
            {
                bool isDomainController = false;
                // A null or empty name is never a domain controller and skips both lookups.
                if (!string.IsNullOrEmpty(serverName))
                {
                    // The lock guards both the list and lastReadTime, so only one thread refreshes
                    // while others wait for the new list.
                    lock (domainControllerNames)
                    {
                        // The list is refreshed at most once per hour; lastReadTime starts at
                        // MinValue so the first call always reads.
                        if (currentTime.GetCurrentUtcTime().Subtract(lastReadTime).TotalMinutes > 60)
                        {
                            // The timestamp is set before the read, so a failing read is not
                            // retried for another hour and the old list stays in use.
                            lastReadTime = currentTime.GetCurrentUtcTime();
                            try
                            {
                                // Collected into a case-insensitive set first so a controller
                                // found through more than one domain is listed once, and so the
                                // shared list is replaced only after every domain was read.
                                HashSet<string> hashSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                foreach (Domain domain in domainCollection.GetDomains())
                                {
                                    foreach (DomainController domainController in DomainController.FindAll(new DirectoryContext(DirectoryContextType.Domain, domain.Name)))
                                    {
                                        hashSet.Add(domainController.Name);
                                    }
                                }

                                domainControllerNames.Clear();
                                domainControllerNames.AddRange(hashSet);
                            }
                            catch (Exception e)
                            {
                                LogDebug(string.Format("Error while reading domain controllers: {0}", e));
                            }
                        }

                        isDomainController = domainControllerNames.Any(domainControllerName => serverName.Equals(domainControllerName, StringComparison.OrdinalIgnoreCase));
                    }

                    // When the cached list has no match, fall back to asking which server the
                    // current domain context is bound to.
                    if (!isDomainController)
                    {
                        // A local function, so that only this call needs AccountManagement (Mono has none: the call throws and counts as no controller).
                        bool isConnectedServer()
                        {
                        using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                        {
                            try
                            {
                                // StartsWith lets a short host name match a fully qualified
                                // connected server name; any failure here counts as not a
                                // controller.
                                return pc.ConnectedServer.StartsWith(serverName, StringComparison.OrdinalIgnoreCase);
                            }
                            catch
                            {
                                return false;
                            }
                        }
                        }

                        isDomainController = isConnectedServer();
                    }
                }

                if (isDomainController)
                {
                    LogDebug(serverName + " is a domain controller");
                }

                return isDomainController;
            }
            catch (Exception e)
            {
                LogDebug(string.Format("Could not check: is {0} is a domain controller: {1}", serverName, e));
                // Any error, including no reachable domain, is logged and treated as not a domain
                // controller.
                return false;
            }
        }

        /// <summary>
        /// Connects to server.
        /// </summary>
        /// <param name="serverName"> Name of the server </param>
        /// <returns>
        /// The native implementation of a security authority for the server
        /// </returns>
        public IDisposable ConnectServer(string serverName) => new NativeLocalSecurityAuthority(serverName, v => LogDebug(v), v => LogWarning(v), v => LogError(v));

        /// <summary>
        /// Gets the local groups.
        /// </summary>
        /// <typeparam name="T"> The type of the result </typeparam>
        /// <param name="serverConnection"> The server connection </param>
        /// <param name="resultConverter"> The result converter </param>
        /// <returns>
        /// The list of local groups
        /// </returns>
        public T[] GetLocalGroups<T>(IDisposable serverConnection, LocalGroupConverter<T> resultConverter) => ((NativeLocalSecurityAuthority)serverConnection).GetLocalGroups(resultConverter);

        /// <summary>
        /// Gets the local users.
        /// </summary>
        /// <typeparam name="T"> The type of the result </typeparam>
        /// <param name="serverConnection"> The server connection </param>
        /// <param name="resultConverter"> The result converter </param>
        /// <returns>
        /// The list of local users
        /// </returns>
        public T[] GetLocalUsers<T>(IDisposable serverConnection, LocalUserConverter<T> resultConverter) => ((NativeLocalSecurityAuthority)serverConnection).GetLocalUsers(resultConverter);

        /// <summary>
        /// Gets the local security privileges.
        /// </summary>
        /// <param name="serverConnection"> The server connection </param>
        /// <param name="systemAccountReferences"> The system account references </param>
        /// <returns>
        /// The list of local security privileges
        /// </returns>
        public Dictionary<string, AccountReferenceData[]> GetLocalSecurityPrivileges(IDisposable serverConnection, AccountReferenceData[] systemAccountReferences)
        {
            // Privilege names are matched case-insensitively by callers of the returned
            // dictionary.
            Dictionary<string, AccountReferenceData[]> result = new Dictionary<string, AccountReferenceData[]>(StringComparer.CurrentCultureIgnoreCase);
            // Type 1 marks a SID reference; the first one is used as the machine SID, and when
            // none exists only the well-known test can tag a SID as local.
            AccountReferenceData machineSid = systemAccountReferences.FirstOrDefault(ar => ar.Type == 1);

            NativeLocalSecurityAuthority nsa = (NativeLocalSecurityAuthority)serverConnection;
            foreach (string privilege in SecurityPrivileges.AllPrivileges)
            {
                try
                {
                    var sids = nsa.ReadPrivilege(privilege);
                    List<AccountReferenceData> sidInfos = new List<AccountReferenceData>();
                    foreach (var sid in sids)
                    {
                        try
                        {
                            AccountReferenceData sidInfo = new AccountReferenceData()
                            {
                                Id = sid.ToString(),
                                Type = 1
                            };
                            WellKnownSidData wellKnownSid = (wellKnownAccountDetector ??= ServiceManager.GetFeature<IWellKnownAccountDetector>()).GetWellKnownSid(sidInfo);
                            // A SID is given the machine's claim when it is a short non-global
                            // well-known SID or lies under the machine SID (prefix plus '-'); the
                            // '-' keeps a machine SID ending in 12 from matching one ending in
                            // 123.
                            if (sidInfo.Id.Length < 50 && wellKnownSid?.IsGlobal == false
                                || machineSid != null && sidInfo.Id.StartsWith(machineSid.Id + '-', StringComparison.OrdinalIgnoreCase))
                            {
                                // The first system account reference is taken as the machine's own
                                // identity; with an empty array this passes null to the claim
                                // cache.
                                sidInfo.ClaimId = claimCache.GetClaimId(systemAccountReferences.FirstOrDefault());
                            }
                            else if (wellKnownSid?.IsGlobal == true)
                            {
                                // Global well-known SIDs such as Everyone belong to no single
                                // identity, so they get claim id 0.
                                sidInfo.ClaimId = 0;
                            }
                            else
                            {
                                // Any other SID is attributed to its domain: dropping the last '-'
                                // part (the RID) turns S-1-5-21-a-b-c-1105 into S-1-5-21-a-b-c,
                                // whose claim is looked up as a type 1 reference.
                                sidInfo.ClaimId = claimCache.GetClaimId(sidInfo.Id.Substring(0, sidInfo.Id.LastIndexOf('-')).ToAccountReference(1));
                            }

                            sidInfos.Add(sidInfo);
                        }
                        catch (Exception e)
                        {
                            // A failing SID is skipped while the rest of the privilege's holders
                            // are still reported.
                            LogDebug("Failed to read privilege " + privilege + " from server " + nsa.ServerName + ": " + e.Message);
                        }
                    }

                    // A privilege with no holders still gets an entry, holding an empty array.
                    result[privilege] = sidInfos.ToArray();
                }
                catch (Exception e)
                {
                    // A privilege that cannot be read is left out of the result entirely rather
                    // than mapped to an empty array.
                    LogDebug("Failed to read privilege " + privilege + " from server " + nsa.ServerName + ": " + e.Message);
                }
            }

            return result;
        }
    }
}
