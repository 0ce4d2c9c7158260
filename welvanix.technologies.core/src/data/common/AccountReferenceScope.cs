using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.data.common
{
    public static class AccountReferenceScope
    {
        // SID first: configured references are matched against ACE references, which are SIDs.
        public static readonly int[] AnyKind = { AccountReferenceTypes.SidType, AccountReferenceTypes.GuidType, AccountReferenceTypes.NameType, AccountReferenceTypes.MailType, AccountReferenceTypes.PathType, AccountReferenceTypes.NumberType, AccountReferenceTypes.UriType };
    }
}
