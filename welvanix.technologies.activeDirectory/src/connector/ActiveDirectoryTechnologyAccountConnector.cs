/*
 * Maps Active Directory account properties to account references: the account's SID, the SID of
 * its primary group and one reference per group member value. PrepareAccount also adds a
 * "domain\samAccountName" name reference. It resolves the domain part from the account's domain
 * SID through the claim cache, and caches the resolved name per domain SID. The claim cache is
 * fetched from the service manager on first use and then reused.
 */
namespace welvanix.technologies.activeDirectory.connector;

using System;
using welvanix.core.framework.constants.security;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.services;
using technologies.core.data;
using technologies.core.extensions;
using technologies.core.interfaces.connector;

public sealed class ActiveDirectoryTechnologyAccountConnector : ITechnologyAccountConnector
{
    /// <summary>
    /// Maps a domain SID to the shortest name reference of that domain's claim. A null result is
    /// stored as well, so a domain without a name is looked up only once.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> domainNames = new();
    /// <summary>
    /// The GUID and SID patterns classify member values that did not yield a shorter domain name.
    /// </summary>
    private readonly Regex guidRegex = new("^[0-9A-F]{8,8}(-[0-9A-F]{4,4}){3,3}-[0-9A-F]{12,12}$", RegexOptions.IgnoreCase);

    private readonly Regex sidRegex = new("^S(-[0-9]+)+$", RegexOptions.IgnoreCase);
    private IClaimCache? claimCache;

    /// <inheritdoc />
    public AccountReferenceData? GetPreferredAccountReference(PropertyData[] accountProperties, int claimId)
    {
        // The objectSid value is the preferred reference, typed as a SID and tied to the given
        // claim.
        return new AccountReferenceData { Id = accountProperties!.GetMandatoryValue("objectSid"), Type = AccountReferenceTypes.SidType, ClaimId = claimId };
    }

    /// <inheritdoc />
    public AccountReferenceData[] GetDefaultGroupAccountReferences(PropertyData[] accountProperties, int claimId)
    {
        var result = new List<AccountReferenceData>();

        var primaryGroupID = accountProperties!.GetValue("primaryGroupID");
        if (!string.IsNullOrEmpty(primaryGroupID))
        {
            var domainSid = accountProperties.GetMandatoryValue("objectSid");
            if (!string.IsNullOrEmpty(domainSid))
            {
                // Replaces the last SID component with the primary group ID while keeping the
                // trailing dash. For example, "S-1-5-21-1-2-3-1105" with primaryGroupID "513"
                // gives "S-1-5-21-1-2-3-513".
                result.Add(new AccountReferenceData { Id = domainSid.Substring(0, domainSid.LastIndexOf('-') + 1) + primaryGroupID, Type = AccountReferenceTypes.SidType, ClaimId = claimId });
            }
        }

        return result.ToArray();
    }

    /// <inheritdoc />
    public AccountReferenceData[]? GetMemberAccountReferences(PropertyData[] accountProperties, ServiceManager serviceManager, Func<ServiceManager, AccountReferenceData, int> getClaimId)
    {
        var memberValues = accountProperties!.GetValues("member");
        // Null rather than an empty array signals an account without a member property.
        if (memberValues == null || memberValues.Length == 0)
        {
            return null;
        }

        return memberValues
            .Select(member =>
            {
                var domainName = member.GetFullQualifiedDomainNameFromLdapPath();
                // A domain name shorter than the member value means the member held more than a
                // domain, so it is kept as a path. Its claim id comes from the caller's delegate,
                // given the lowercased domain as a reference.
                if (domainName.Length < member.Length)
                {
                    return new AccountReferenceData { Id = member, Type = AccountReferenceTypes.PathType, ClaimId = getClaimId.Invoke(serviceManager, domainName.ToLower().ToAccountReference()) };
                }

                if (this.sidRegex.IsMatch(member))
                {
                    // SID and GUID members carry no domain, so their claim id is left at 0.
                    return new AccountReferenceData { Id = member, Type = AccountReferenceTypes.SidType, ClaimId = 0 };
                }

                if (this.guidRegex.IsMatch(member))
                {
                    return new AccountReferenceData { Id = member, Type = AccountReferenceTypes.GuidType, ClaimId = 0 };
                }

                // Unrecognised values are logged and then filtered out by the Where below.
                serviceManager.GetFeature<ILogger>()?.Warning(this.GetType().Name, $"Unknown member format: {member}");
                return null;
            })
            .Where(accountReference => accountReference != null)
            .ToArray()!;
    }

    /// <inheritdoc />
    public AccountData? PrepareAccount(ServiceManager serviceManager, AccountData account)
    {
        if (account == null)
        {
            return null;
        }

        var samAccountName = account.Properties.GetValue("samAccountName");
        if (!string.IsNullOrEmpty(samAccountName))
        {
            string? domainName = null;
            var objectSid = account.Properties.GetValue("objectSid");
            if (!string.IsNullOrEmpty(objectSid))
            {
                // The key is the SID without its last component, so all accounts of one domain
                // share one lookup. ConcurrentDictionary may run the factory more than once under
                // concurrent calls.
                domainName = this.domainNames.GetOrAdd(objectSid!.Substring(0, objectSid.LastIndexOf('-')), (domainSid) =>
                {
                    this.claimCache = this.claimCache ?? serviceManager.GetFeature<IClaimCache>();
                    var claimId = this.claimCache.GetClaimId(domainSid.ToAccountReference(AccountReferenceTypes.SidType));
                    if (claimId > 0)
                    {
                        var claim = this.claimCache.GetClaim(claimId);
                        if (claim != null)
                        {
                            // Picks the shortest name reference of the domain claim. Given
                            // "corp.example" and "CORP", it picks "CORP". On equal lengths the
                            // first one found wins.
                            var shortestDomainIndex = -1;

                            for (var index = 0; index < claim.AccountReferences.Length; index++)
                            {
                                if (claim.AccountReferences[index].Type == AccountReferenceTypes.NameType)
                                {
                                    if (shortestDomainIndex < 0 || claim.AccountReferences[shortestDomainIndex].Id.Length > claim.AccountReferences[index].Id.Length)
                                    {
                                        shortestDomainIndex = index;
                                    }
                                }
                            }

                            if (shortestDomainIndex >= 0)
                            {
                                return claim.AccountReferences[shortestDomainIndex].Id;
                            }
                        }
                    }

                    return null;
                });
            }

            // A null domain name concatenates as an empty string, so the reference then starts
            // with the backslash.
            var domainSamAccountName = domainName + "\\" + samAccountName;

            // Matching ignores case, so an existing "CORP\jdoe" prevents adding "corp\JDOE".
            if (account.AccountReferences?.FirstOrDefault(ar => ar.Type == AccountReferenceTypes.NameType && string.Equals(ar.Id, domainSamAccountName, StringComparison.OrdinalIgnoreCase)) == null)
            {
                account.AccountReferences = (account.AccountReferences ?? []).Add(domainSamAccountName.ToAccountReference());
            }
        }

        return account;
    }
}
