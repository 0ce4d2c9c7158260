/*
 * Builds account references for local Windows accounts from scanned property arrays. The objectSID
 * property serves as the identity and the member values as group membership, while default groups
 * and account preparation add nothing.
 */
using System;
using System.Linq;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;

namespace welvanix.technologies.fileSystem.connector
{
    /// <summary>An account connector instance is used to get information specific to the accounts of an arbitrary technology instance.</summary>
    public sealed class WindowsLocalAccountTechnologyAccountConnector : ITechnologyAccountConnector
    {
        public AccountReferenceData GetPreferredAccountReference(PropertyData[] accountProperties, int claimId)
        {
            // The SID becomes the Id, with Type 1 and the caller's claim id attached.
            return
                new AccountReferenceData
                {
                    Id = accountProperties.GetMandatoryValue("objectSID"),
                    Type = 1,
                    ClaimId = claimId
                };
        }

        public AccountReferenceData[] GetDefaultGroupAccountReferences(PropertyData[] accountProperties, int claimId)
        {
            return Array.Empty<AccountReferenceData>(); // we do not support this for file systems
        }

        public AccountReferenceData[] GetMemberAccountReferences(PropertyData[] accountProperties, ServiceManager serviceManager, Func<ServiceManager, AccountReferenceData, int> getClaimId)
        {
            // Returns null rather than an empty array when there are no member values. Each member
            // string is converted with type 1, and serviceManager and getClaimId are not used.
            string[] memberReferences = accountProperties.GetValues("member");
            return memberReferences == null || memberReferences.Length == 0 ? null :
                memberReferences.Select(member => member.ToAccountReference(1)).ToArray();
        }

        public AccountData PrepareAccount(ServiceManager serviceManager, AccountData account)
        {
            return account; // we don't do anything special
        }
    }
}
