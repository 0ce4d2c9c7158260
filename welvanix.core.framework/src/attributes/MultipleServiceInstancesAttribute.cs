using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Indicates that multiple instances of this service are allowed.
  /// </summary>
  public sealed class MultipleServiceInstancesAttribute : Attribute
  {
  }
}
