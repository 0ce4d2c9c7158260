/*
 * Derives account references from account properties for a technology: a preferred reference and
 * default group references for a given claim, and member references whose claim ids come from the
 * supplied callback called with a service manager. PrepareAccount takes an account and returns an
 * AccountData.
 */
namespace welvanix.technologies.core.interfaces.connector
{
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.services;
    using welvanix.technologies.core.data;

    public interface ITechnologyAccountConnector
    {
        public AccountReferenceData GetPreferredAccountReference(PropertyData[] accountProperties, int claimId);

        public AccountReferenceData[] GetDefaultGroupAccountReferences(PropertyData[] accountProperties, int claimId);

        public AccountReferenceData[] GetMemberAccountReferences(PropertyData[] accountProperties, ServiceManager serviceManager, System.Func<ServiceManager, AccountReferenceData, int> getClaimId);

        public AccountData PrepareAccount(ServiceManager serviceManager, AccountData account);
    }
}
