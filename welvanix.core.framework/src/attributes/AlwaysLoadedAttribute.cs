using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Marks a service that is loaded whatever the program's configuration says.
  /// </summary>
  public sealed class AlwaysLoadedAttribute : Attribute
  {
  }
}
