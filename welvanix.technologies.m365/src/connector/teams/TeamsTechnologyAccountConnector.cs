/*
 * Builds account references for Teams accounts from their property arrays, always typed as GUID
 * references. The preferred reference and the member references come from named property values,
 * default groups are always empty, and PrepareAccount passes the account through. The methods
 * share no state and can be called in any order.
 */
using System;
using System.Linq;

using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.m365.connector.teams;

public sealed class TeamsTechnologyAccountConnector : ITechnologyAccountConnector
{
    /// <summary>
    /// The account is identified by its mandatory "entraId" property.
    /// </summary>
    public AccountReferenceData GetPreferredAccountReference(PropertyData[] accountProperties, int claimId) =>
        new()
        {
            Id = accountProperties.GetMandatoryValue("entraId"),
            ClaimId = claimId,
            Type = AccountReferenceTypes.GuidType
        };

    /// <summary>
    /// Returns an empty array for every input, so no default group references come from
    /// accountProperties or claimId.
    /// </summary>
    public AccountReferenceData[] GetDefaultGroupAccountReferences(PropertyData[] accountProperties, int claimId) =>
        Array.Empty<AccountReferenceData>();

    /// <summary>
    /// Members get claim id 0, and getClaimId is never called.
    /// </summary>
    public AccountReferenceData[] GetMemberAccountReferences(PropertyData[] accountProperties,
        ServiceManager serviceManager, Func<ServiceManager,AccountReferenceData, int> getClaimId) =>
        accountProperties.GetValues("members").Select(memberId => new AccountReferenceData
            { Id = memberId, Type = AccountReferenceTypes.GuidType, ClaimId = 0 })
            .ToArray();

    /// <summary>
    /// Returns the same instance it was given, with no change applied.
    /// </summary>
    public AccountData PrepareAccount(ServiceManager serviceManager, AccountData account) => account;
}
