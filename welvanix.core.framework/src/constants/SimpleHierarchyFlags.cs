using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants
{
  /// <summary>
  /// A set of flags to indicate the location of an item in a simple hierarchy.
  /// </summary>
  public static class SimpleHierarchyFlags
  {
    /// <summary>
    /// The values are distinct bits and can be combined; ThisFolder with SubFolders gives 0x03.
    /// </summary>
    public const byte ThisFolder = 0x01;
    public const byte SubFolders = 0x02;
    public const byte Files = 0x04;
  }
}
