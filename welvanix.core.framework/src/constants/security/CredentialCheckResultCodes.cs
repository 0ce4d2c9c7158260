/*
 * Result codes of a credential check: 0 is success, 1–3 are user or password failures, 10–14 are
 * tenant, app or connection failures, and 99 means not tested.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.security
{
    [PocoClass]
    public static class CredentialCheckResultCodes
    {
        public const int Success = 0;

        public const int UserDoesNotExist = 1;
        public const int PasswordNotSpecified = 2;
        public const int UserOrPasswordWrong = 3;

        public const int TenantDoesNotExist = 10;
        public const int AppIdDoesNotExist = 11;
        public const int ClientSecretWrong = 12;
        public const int UnableToConnect = 13;
        public const int M365UnknownError = 14;

        /// <summary>
        /// 99 is also nonzero, so a nonzero test alone cannot tell a failed check from one that was
        /// never run.
        /// </summary>
        public const int NotTested = 99;
    }
}
