/*
 * Account kinds as single bits: users use bits 0–2 and groups use bits 4–7. The mask 1 | 2 | 4 = 7
 * covers all user kinds, and 16 | 32 | 64 | 128 = 240 covers all group kinds.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.userManagement
{
    [PocoClass]
    public static class AccountType
    {
        public const int Unknown = 0;

        public const int InternalUser = 1;
        public const int ImplicitExternalUser = 2;
        public const int ExplicitExternalUser = 4;

        public const int InternalGroup = 16;
        public const int ExternalGroup = 32;
        public const int ExternalServerGroup = 64;
        public const int ExternalDomainGroup = 128;
    }
}
