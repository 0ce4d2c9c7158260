using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// Empty CredentialManager Service.
    /// </summary>
    [AlwaysLoaded]
    public sealed class EmptyCredentialManagerService : Service, ICredentialManager, IFeature
    {
        /// <summary>
        /// Read Password. Return null because this is the Empty implementation.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <returns>Password string</returns>
        public string GetUserPassword(string userName)
        {
            // Always null, whatever the user name, so callers must treat null as "no password";
            // set and delete keep nothing, so a later read still returns null.
            return null;
        }

        /// <summary>
        /// Write Password. Do nothing because this is the Empty implementation.
        /// </summary>
        /// <param name="userName">User name</param>
        /// <param name="password">Password string</param>
        public void SetUserPassword(string userName, string password)
        {
        }

        /// <summary>
        /// Delete Password. Do nothing because this is the Empty implementation.
        /// </summary>
        /// <param name="userName">User name</param>
        public void DeleteUserPassword(string userName)
        {
        }

        /// <summary>
        /// Read Password. Return null because this is the Empty implementation.
        /// </summary>
        /// <param name="accountReference">User reference</param>
        /// <returns>Password string</returns>
        public string GetUserPassword(AccountReferenceData accountReference)
        {
            // Same as the user-name overload: the account reference is never read, and null comes
            // back even for a null argument.
            return null;
        }

        /// <summary>
        /// Write Password. Do nothing because this is the Empty implementation.
        /// </summary>
        /// <param name="loginCredential">User reference and Password string</param>
        public void SetUserPassword(LoginCredentialData loginCredential)
        {
        }

        /// <summary>
        /// Delete Password. Do nothing because this is the Empty implementation.
        /// </summary>
        /// <param name="accountReference">User name</param>
        public void DeleteUserPassword(AccountReferenceData accountReference)
        {
        }
    }
}
