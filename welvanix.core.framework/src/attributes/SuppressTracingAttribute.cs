using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Applies to methods to indicate that tracing and observing should not be used for this method.
  /// </summary>
  public class SuppressTracingAttribute : Attribute
  {
  }
}
