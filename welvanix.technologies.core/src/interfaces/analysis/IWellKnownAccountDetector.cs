using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.core.data;

namespace welvanix.technologies.core.interfaces.analysis
{
    /// <summary>
    /// A service for detecting well-known accounts.
    /// </summary>
    public interface IWellKnownAccountDetector : IFeature
    {
        /// <summary>
        /// Detects a well-known SID.
        /// </summary>
        /// <param name="accountReference">The account reference to detect well-known information.</param>
        /// <returns>Detected information.</returns>
        WellKnownSidData GetWellKnownSid(AccountReferenceData accountReference);

        /// <summary>
        /// Determines whether the specified account is well-known.
        /// </summary>
        /// <param name="accountReference">The account reference to check.</param>
        /// <returns><see langword="true"/> when the account is well-known; otherwise <see langword="false"/>.</returns>
        bool IsWellKnownAccount(AccountReferenceData accountReference);

        /// <summary>
        /// Determines whether the specified account is a global well-known account like NT AUTHORITY\\SYSTEM or Administrators.
        /// </summary>
        /// <param name="accountReference">The account reference to check.</param>
        /// <returns><see langword="true"/> when the account is a global well-known account; otherwise <see langword="false"/>.</returns>
        bool IsGlobalWellKnownAccount(AccountReferenceData accountReference);
    }
}
