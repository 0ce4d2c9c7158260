using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.io
{
  /// <summary>
  /// Identifies the purpose of individual ACL entries.
  /// </summary>
  [PocoClass]
  public static class AccessControlListEntryPurpose
  {
    /// <summary>
    /// A default direct ACL entry.
    /// </summary>
    public const int DirectAccessControlListEntry = 0;
    /// <summary>
    /// An entry for a data share.
    /// </summary>
    public const int ShareAccessControlListEntry = 1;
    /// <summary>
    /// An entry for an owner of a thing.
    /// </summary>
    public const int OwnerAccessControlListEntry = 2;
  }
}
