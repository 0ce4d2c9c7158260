/*
 * Stores login credentials under integer ids, which AddOrUpdateCredential returns. Credentials are
 * listed all at once or per site, fetched singly, counted or deleted. An id is found from an
 * account reference's id, type and claim, and passwords are read separately as PasswordData.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface ICredentialStorage : IFeature
   {
      int AddOrUpdateCredential(LoginCredentialData loginCredential);
      void DeleteCredential(int credentialId);
      int GetCredentialCount();
      LoginCredentialData[] GetSiteCredentials(int siteId);
      LoginCredentialData[] GetCredentials();
      LoginCredentialData GetCredential(int credentialId);
      int GetCredentialId(string accountReferenceId, int accountReferenceType, string accountReferenceClaim);
      PasswordData GetCredentialPassword(int credentialId);
   }
}
