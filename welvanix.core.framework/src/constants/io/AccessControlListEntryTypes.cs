using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.io
{
  /// <summary>
  /// A list of constants that identify the action allowed for a subject.
  /// </summary>
  [PocoClass]
  public static class AccessControlListEntryTypes
  {
    /// <summary>
    /// Allow is 0, so a zero-initialized entry counts as allow.
    /// </summary>
    public const int AllowType = 0;
    public const int DenyType = 1;
  }
}
