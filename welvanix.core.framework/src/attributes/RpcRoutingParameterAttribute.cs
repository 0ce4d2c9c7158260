using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Indicates, that a parameter helps to route a call to an implementation.
  /// </summary>
  public sealed class RpcRoutingParameterAttribute : Attribute
  {
    public int Order { get; }

    /// <summary>
    /// Order sets the position among several routing parameters and defaults to 0.
    /// </summary>
    public RpcRoutingParameterAttribute(int order = 0)
    {
      Order = order;
    }
  }
}
