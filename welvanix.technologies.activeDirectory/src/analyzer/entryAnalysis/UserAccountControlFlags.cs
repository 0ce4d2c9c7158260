/*
 * Lists the userAccountControl bits as int masks, each a single power of two, so several can be
 * combined with | and tested with &.
 */
namespace welvanix.technologies.activeDirectory.analyzer.entryAnalysis
{
    public static class UserAccountControlFlags
    {
        /// <summary>
        /// Example: a stored value of 514 is 0x0202, NormalAccount | AccountDisable, so (value
        /// &amp; AccountDisable) != 0 reports the account as disabled.
        /// </summary>
        public const int AccountDisable = 0x0002;

        public const int HomeDirRequired = 0x0008;

        public const int Lockout = 0x0010;

        public const int PasswordNotRequired = 0x0020;

        public const int PasswordCantChange = 0x0040;

        public const int EncryptedTextPasswordAllowed = 0x0080;

        public const int NormalAccount = 0x0200;

        public const int InterDomainTrustAccount = 0x0800;

        public const int WorkstationTrustAccount = 0x1000;

        public const int ServerTrustAccount = 0x2000;

        public const int DoNotExpirePassword = 0x10000;

        public const int MnsLogonAccount = 0x20000;

        public const int SmartCardRequired = 0x40000;

        public const int TrustedForDelegation = 0x80000;

        public const int NotDelegated = 0x100000;

        public const int UseDesKeyOnly = 0x200000;

        public const int DoNotRequirePreAuthentication = 0x400000;

        public const int PasswordExpired = 0x800000;

        public const int TrustedToAuthenticateForDelegation = 0x1000000;

        public const int NoAuthDataRequired = 0x2000000;

        /// <summary>
        /// The highest mask, 0x04000000, is still below int.MaxValue, so every value here is
        /// positive.
        /// </summary>
        public const int PartialSecretsAccount = 0x04000000;
    }
}
