/*
 * Resolves account references (Id, Type, ClaimId) to claim IDs held in the claim cache that the
 * service manager provides, and derives keys and related references from their Id strings.
 * GetClaimId asks the cache first. On a non-Unix platform outside unit testing, a miss leads to
 * two directory lookups in turn: one checks whether the reference names this computer's domain,
 * the other whether it names the machine itself. A match creates or reuses a claim and attaches
 * the related identifiers to it. If nothing is found, a new claim is created with the Id as a type
 * 0 reference. Domain controller names across the forest are gathered once into a static list and
 * reused while that list is non-empty.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for the <see cref="AccountReferenceData"/> extension class.
    /// </summary>
    public static class AccountReferenceExtension
    {
        /// <summary>
        ///     Creates an account reference instance from an ID.
        /// </summary>
        /// 
        /// <param name="id">
        ///     The ID to use.
        /// </param>
        ///
        /// <param name="accountReferenceType">
        ///     The type of the account reference (see <see cref="AccountReferenceData.Type"/>).
        /// </param>
        /// 
        /// <returns>
        ///     The created <see cref="AccountReferenceData"/> instance.
        /// </returns>
        ///
        public static AccountReferenceData ToAccountReference(
            this string id,
            int accountReferenceType = constants.security.AccountReferenceTypes.NameType)
        {
            // ClaimId keeps its default here, so for a type 1 reference built this way GetKey
            // takes the bare-Id path unless ClaimId is set later.
            return new AccountReferenceData
            {
                Id = id,
                Type = accountReferenceType
            };
        }

        /// <summary>
        ///     Gets the attached claim of an given  <see cref="AccountReferenceData"/>.
        /// </summary>
        /// 
        /// <param name="accountReference">
        ///     The account reference to use.
        /// </param>
        ///
        /// <param name="serviceManager">
        ///     The service manager to use.
        /// </param>
        /// 
        /// <returns>
        ///     The obtained claim.
        /// </returns>
        ///
        public static string GetClaim(
            this AccountReferenceData accountReference,
            ServiceManager serviceManager)
        {
            // Looks up the claim by ClaimId and returns the Id of its first Type 0 account
            // reference. A null at any step (no claim, no reference list, no Type 0 entry) yields
            // an empty string.
            return serviceManager.GetFeature<IClaimCache>(true, false).GetClaim(accountReference.ClaimId)?.AccountReferences?.FirstOrDefault(ar => ar.Type == 0)?.Id ?? string.Empty;
        }

        /// <summary>
        ///     Gets the attached claim ID or directly to the claim with the given ID.
        /// </summary>
        /// 
        /// <param name="claim">
        ///     The account name to use.
        /// </param>
        ///
        /// <param name="serviceManager">
        ///     The service manager to use.
        /// </param>
        /// 
        /// <returns>
        ///     The obtained claim ID.
        /// </returns>
        ///
        public static int GetClaimId(this string claim, ServiceManager serviceManager)
        {
            // Wraps the name as a Type 0 reference and delegates to the AccountReferenceData
            // overload. That overload reads only Id and Type from its argument, so the ClaimId of
            // 1 set here does not reach the cache.
            return new AccountReferenceData {Id = claim, Type = 0, ClaimId = 1}.GetClaimId(serviceManager);
        }

        /// <summary>
        ///     Get a account reference key to associate the account reference.
        /// </summary>
        /// 
        /// <param name="accountReference">
        ///     The account reference to use.
        /// </param>
        /// 
        /// <returns>
        ///     The obtained key of the given account reference.
        /// </returns>
        ///
        public static string GetKey(this AccountReferenceData accountReference)
        {
            // For type 1, an Id of 20 characters or fewer with ClaimId 7 gives "S-1-5-32/7", while
            // longer Ids or a ClaimId of 0 or less give the Id alone. Type 2 always gives the Id
            // alone. Every other type encodes all three fields, so Id "host01" with type 0 and
            // ClaimId 7 gives "host01/0/7".
            switch (accountReference.Type)
            {
                case 1:
                    if (accountReference.Id.Length <= 20 && accountReference.ClaimId > 0)
                        return $"{accountReference.Id}/{accountReference.ClaimId}";
                    return accountReference.Id;
                case 2:
                    return accountReference.Id;
                default: 
                    return $"{accountReference.Id}/{accountReference.Type}/{accountReference.ClaimId}";
            }
        }

        /// <summary>
        ///     Gets a specific account reference string from an account reference.
        /// </summary>
        /// 
        /// <param name="accountReference">
        ///     The account reference to use.
        /// </param>
        /// 
        /// <param name="serviceManager">
        ///     The service manager to use.
        /// </param>
        /// 
        /// <returns>
        ///     The obtained account reference.
        /// </returns>
        ///
        public static AccountReferenceData ToClaimAccountReference(
            this AccountReferenceData accountReference,
            ServiceManager serviceManager)
        {
            // Type 1 drops the part after the last '-', so "A-B-C" gives type 1 "A-B". Type 3
            // keeps the part after the last '@', so "x@dom" gives type 3 "dom". The result is null
            // when the separator is missing, comes first, or (for '@') comes last, and for every
            // other type.
            int index;
            switch (accountReference.Type)
            {
                case 1:
                    index = accountReference.Id.LastIndexOf('-');
                    return index <= 0 ? null : accountReference.Id.Substring(0, index).ToAccountReference(1);
                case 3:
                    index = accountReference.Id.LastIndexOf('@');
                    return index <= 0 || index +1 >= accountReference.Id.Length ? null : accountReference.Id.Substring(index + 1).ToAccountReference(3);
                default:
                    return null;
            }
        }

        /// <summary>
        ///     Gets the associated claim ID of an account reference.
        /// </summary>
        /// 
        /// <param name="accountReference">
        ///     The account reference to use.
        /// </param>
        /// 
        /// <param name="serviceManager">
        ///     The service manager to use.
        /// </param>
        /// 
        /// <returns>
        ///     The obtained claim id.
        /// </returns>
        ///
        public static int GetClaimId(this AccountReferenceData accountReference, ServiceManager serviceManager)
        {
            var logger = serviceManager.GetFeature<ILogger>(true, false);
            var claimCache = serviceManager.GetFeature<IClaimCache>(true, false);
            var environment = serviceManager.GetFeature<IEnvironment>(true, false);
            // The cache is queried with a fresh copy carrying only Id and Type plus ClaimId 1, not
            // with the caller's instance.
            var claimId = claimCache.GetClaimId(new AccountReferenceData {Id = accountReference.Id, Type = accountReference.Type, ClaimId = 1});
            // The domain and machine claims are found through AccountManagement, which Mono lacks: on Unix the name alone is the claim.
            if (!Diagnostic.IsUnitTesting && !environment.IsUnixPlatform)
                claimId = getComputerClaimId(accountReference, serviceManager, logger, claimCache, environment, claimId);

            // A claim ID of 0 here means neither the cache nor the directory lookups matched. The
            // value AddOrUpdateClaim returns becomes the result.
            if (claimId == 0)
                claimId = claimCache.AddOrUpdateClaim(new AccountReferenceData {Id = accountReference.Id, Type = 0});

            return claimId;
        }

        /// <summary>
        /// Runs the domain lookup, then the local-machine lookup. Each runs only while claimId is
        /// still 0, so a cache hit passed in skips both, and a domain match skips the machine
        /// lookup. Exceptions are logged and swallowed, so a failing stage just leaves claimId for
        /// the next stage or the caller's fallback.
        /// </summary>
        private static int getComputerClaimId(AccountReferenceData accountReference, ServiceManager serviceManager, ILogger logger, IClaimCache claimCache, IEnvironment environment, int claimId)
        {
            if (!Diagnostic.IsUnitTesting && claimId == 0)
            {
                try
                {
                    // Finds this host's computer account in its domain by host name. A null result
                    // means no match, and claimId stays 0.
                    var principalContext = new PrincipalContext(ContextType.Domain);
                    var computer = ComputerPrincipal.FindByIdentity(principalContext, environment.HostName);
                    if (computer != null)
                    {
                        var sid = computer.Sid.Value;
                        var fdn = computer.DistinguishedName.GetFullQualifiedDomainNameFromLdapPath();
                        var domainNameTranslation = serviceManager.GetFeature<IDomainNameTranslation>(true, false);
                        // The domain SID is the machine SID without its last '-' component, so
                        // "S-1-5-21-1-2-3-1105" gives "S-1-5-21-1-2-3".
                        var domainSid = sid.Substring(0, sid.LastIndexOf('-'));
                        var netBiosDomainName = domainNameTranslation.GetNetBiosDomainName(fdn);
                        // True when any forest domain controller name starts with the NetBIOS
                        // domain name.
                        var isDomainController = isFileServerInDomainController(netBiosDomainName, serviceManager);
                        // The reference matches this domain when its Id equals the domain SID, the
                        // fully qualified domain name or the NetBIOS name, ignoring case.
                        if (domainSid.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase) ||
                            fdn.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase) ||
                            netBiosDomainName.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            // When a domain controller matches, the claim is keyed by the user
                            // domain name. An existing claim ID of 1 or more is reused, otherwise
                            // one is created. The FQDN and the full machine SID are then attached
                            // as type 1 and the NetBIOS name as type 0.
                            if (isDomainController)
                            {
                                var claim = claimCache.GetClaimId(
                                    new AccountReferenceData
                                    {
                                        Id = environment.UserDomainName,
                                        Type = 0
                                    });
                                claimId = claim < 1 ? claimCache.AddOrUpdateClaim(new AccountReferenceData {Id = environment.UserDomainName, Type = 0}) : claim;
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = fdn, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = sid, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = netBiosDomainName, Type = 0});
                            }
                            else
                            {
                                // Without a domain controller match, the claim is keyed by the
                                // FQDN and gets the domain SID as type 1 and the NetBIOS name as
                                // type 0.
                                claimId = claimCache.AddOrUpdateClaim(new AccountReferenceData {Id = fdn, Type = 0});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = domainSid, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = netBiosDomainName, Type = 0});
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // The logger may be null, so the error can go unrecorded. Either way
                    // processing continues with the machine lookup.
                    logger?.Error("AccountReferenceExtension", $"Error while detecting domain claim: {e}");
                }
            }

            if (!Diagnostic.IsUnitTesting && claimId == 0)
            {
                try
                {
                    // Same scheme against the local machine's account store, using the full
                    // machine SID, DNS host name and host name as the forms to match.
                    var principalContext = new PrincipalContext(ContextType.Machine);
                    var computer = ComputerPrincipal.FindByIdentity(principalContext, environment.HostName);
                    if (computer != null)
                    {
                        var sid = computer.Sid.Value;
                        var dnsHostName = environment.DnsHostName;
                        var hostName = environment.HostName;
                        // Here the host name itself, not a domain name, is tested as a prefix of
                        // the domain controller names.
                        var isDomainController = isFileServerInDomainController(hostName, serviceManager);
                        if (sid.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase) ||
                            dnsHostName.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase) ||
                            hostName.Equals(accountReference.Id, StringComparison.OrdinalIgnoreCase))
                        {
                            // The domain controller case again reuses or creates the user-domain
                            // claim, attaching the DNS host name and SID as type 1 and the host
                            // name as type 0. Otherwise the claim is keyed by the DNS host name.
                            if (isDomainController)
                            {
                                var claim = claimCache.GetClaimId(
                                    new AccountReferenceData
                                    {
                                        Id = environment.UserDomainName,
                                        Type = 0
                                    });
                                claimId = claim < 1 ? claimCache.AddOrUpdateClaim(new AccountReferenceData {Id = environment.UserDomainName, Type = 0}) : claim;
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = dnsHostName, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = sid, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = hostName, Type = 0});
                            }
                            else
                            {
                                claimId = claimCache.AddOrUpdateClaim(new AccountReferenceData {Id = dnsHostName, Type = 0});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = sid, Type = 1});
                                claimCache.AddClaimAccountReference(claimId, new AccountReferenceData {Id = hostName, Type = 0});
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger?.Error("AccountReferenceExtension", $"Error while detecting local claim: {e}");
                }
            }

            return claimId;
        }

        /// <summary>
        /// Process-wide list of domain controller names filled by
        /// getDomainControllerInfoFromForest. An empty list counts as not filled, so the forest is
        /// queried again on the next call.
        /// </summary>
        private static List<string> domainController;
        private static bool isFileServerInDomainController(string fileServerName, ServiceManager serviceManager)
        {
            List<string> controllers;
            try
            {
                // Any exception from gathering becomes an empty list, which makes the check return
                // false.
                controllers = getDomainControllerInfoFromForest(serviceManager);
            }
            catch
            {
                controllers = new List<string>();
            }

            // A prefix match, ignoring case: "srv" matches "srv.dom.local". A null or empty name,
            // or no known controllers, gives false.
            return !string.IsNullOrEmpty(fileServerName) && controllers != null && controllers.Count > 0 &&
                   controllers.Any(dc => dc.StartsWith(fileServerName, StringComparison.OrdinalIgnoreCase));
        }

        private static List<string> getDomainControllerInfoFromForest(ServiceManager serviceManager)
        {
            // The list is rebuilt only when it is null or empty. Once it holds names, later calls
            // return it without querying the directory.
            if (domainController == null || domainController.Count == 0)
            {
                var allDomainController = new List<string>();
                try
                {
                    // Enumerates every domain from the domain collection feature and appends the
                    // names of all its domain controllers. An exception stops the loop, but names
                    // gathered before it are kept.
                    var domains = serviceManager.GetFeature<IDomainCollection>(true, false).GetDomains();
                    foreach (System.DirectoryServices.ActiveDirectory.Domain domain in domains)
                    {
                        var domainControllerCollection = System.DirectoryServices.ActiveDirectory.DomainController.FindAll(
                            new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain, domain.Name));                        
                        allDomainController.AddRange(domainControllerCollection.Cast<System.DirectoryServices.ActiveDirectory.DomainController>().Select(controller => controller.Name));
                    }
                }
                catch
                {
                    // Ignored
                }

                // Stored even when empty, which makes the next call retry the query.
                domainController = allDomainController;
            }

            return domainController;
        }
    }
}
