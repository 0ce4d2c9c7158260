/*
 * Derives Entra ID account references from an account's property list. The preferred reference
 * takes its id from the mandatory "entraId" property together with the caller's claim id. Members
 * come from each "members" value, with claim id 0. There are no default groups, and accounts pass
 * through PrepareAccount untouched.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using System;
using System.Linq;

namespace welvanix.technologies.m365.connector.entraId;

public sealed class EntraIdTechnologyAccountConnector : ITechnologyAccountConnector
{
    #region ITechnologyAccountConnector implementation

    public AccountReferenceData GetPreferredAccountReference(PropertyData[] accountProperties, int claimId)
    {
        // Every reference built here uses Type 2, which matches the member references below, so
        // both describe the same kind of reference.
        return new AccountReferenceData
        {
            Id = accountProperties.GetMandatoryValue("entraId"),
            ClaimId = claimId,
            Type = 2
        };
    }

    public AccountReferenceData[] GetDefaultGroupAccountReferences(PropertyData[] accountProperties, int claimId)
    {
        return Array.Empty<AccountReferenceData>();
    }

    public AccountReferenceData[] GetMemberAccountReferences(PropertyData[] accountProperties, ServiceManager serviceManager, Func<ServiceManager, AccountReferenceData, int> getClaimId)
    {
        // Each member id becomes its own reference with ClaimId 0, unlike the preferred reference,
        // which carries the caller's claimId. Two "members" values give two references, in the
        // same order.
        return accountProperties.GetValues("members").Select(memberId => new AccountReferenceData
                                                                            {
                                                                                Id = memberId,
                                                                                Type = 2,
                                                                                ClaimId = 0
                                                                            }
                                                            ).ToArray();
    }

    public AccountData PrepareAccount(ServiceManager serviceManager, AccountData account)
    {
        return account;
    }

    #endregion
}
