/*
 * Holds a call request: a method name, positional parameters and an identifier of any type.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data
{

  [PocoClass]
  public sealed class RpcRequestData
  {
    public string Method { get; set; }
    public object[] Parameters { get; set; }
    public object Id { get; set; }
  }

}
