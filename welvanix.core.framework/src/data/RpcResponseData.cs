/*
 * Holds a call response: a result, an error text and an identifier, each null until set.
 */
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data
{

  [PocoClass]
  public class RpcResponseData
  {
    public object Result { get; set; } = null;
    public string Error { get; set; } = null;
    public object Id { get; set; } = null;
  }

}
