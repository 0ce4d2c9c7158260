using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Marks a member that is left out of diagnostic listings.
  /// </summary>
  public sealed class HideAttribute : Attribute
  {
  }
}
