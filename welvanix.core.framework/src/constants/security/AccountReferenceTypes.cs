/*
 * Numbers the ways an account can be referenced, from name through URI. Two arrays are also
 * provided: one holds only the SID and GUID types, and the other holds all seven types.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.security
{
  [PocoClass]
  public static class AccountReferenceTypes
  {
    public const int NameType = 0;
    public const int SidType = 1;
    public const int GuidType = 2;
    public const int MailType = 3;
    public const int PathType = 4;
    public const int NumberType = 5;
    public const int UriType = 6;

    public static readonly int[] GuidSidAccountReferenceTypes = { SidType, GuidType };
    public static readonly int[] AllAccountReferenceTypes = { NameType, SidType, GuidType, MailType, PathType, NumberType, UriType };
  }
}
