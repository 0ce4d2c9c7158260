/*
 * Gets, sets and deletes user passwords, with one overload set keyed by plain user name and
 * another by account reference data. Setting by reference takes a full LoginCredentialData
 * instead.
 */
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.security
{
   public interface ICredentialManager : IFeature
   {
      string GetUserPassword(string userName);
      void SetUserPassword(string userName, string password);
      void DeleteUserPassword(string userName);

      string GetUserPassword(AccountReferenceData accountReference);
      void SetUserPassword(LoginCredentialData loginCredential);
      void DeleteUserPassword(AccountReferenceData accountReference);
   }
}
