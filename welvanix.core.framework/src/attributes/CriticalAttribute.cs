using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Marks a service whose failure stops the program.
  /// </summary>
  public sealed class CriticalAttribute : Attribute
  {
  }
}
