/*
 * Maps the account-reference and login-credential overloads onto the three abstract string-keyed
 * operations that subclasses implement. For example, Type "ad" with Id "42" becomes the user name
 * "ad:42".
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.security;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Credential Manager Service base implementation. Account references are kept under the user
    /// name "type:id".
    /// </summary>
    [AlwaysLoaded]
    public abstract class CredentialManagerService : Service, ICredentialManager
    {
        public abstract string GetUserPassword(string userName);

        public abstract void SetUserPassword(string userName, string password);

        public abstract void DeleteUserPassword(string userName);

        public string GetUserPassword(AccountReferenceData accountReference)
        {
            return GetUserPassword(accountReference.Type + ":" + accountReference.Id);
        }

        public void SetUserPassword(LoginCredentialData loginCredential)
        {
            // A credential without a Password object stores null. Otherwise the password is read
            // through the ICertificates feature, which is looked up on every call.
            SetUserPassword(loginCredential.AccountReferenceType + ":" + loginCredential.AccountReferenceId,
                loginCredential.Password?.GetPassword(ServiceManager.GetFeature<ICertificates>()));
        }

        public void DeleteUserPassword(AccountReferenceData accountReference)
        {
            DeleteUserPassword(accountReference.Type + ":" + accountReference.Id);
        }
    }
}
