using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Indicates, that a method is for a remote procedure call but marked as one that has asynchronous behaviour.
  /// </summary>
  public class RpcProxyRetrySecondsAttribute : Attribute
  {
    /// <summary>
    /// If not zero, the number of seconds after which an asynchronous proxy would retry to issue the RPC call if the Rpc service had indicated a timeout.
    /// </summary>
    public int RetrySeconds { get; }

    /// <summary>
    /// A new instance of the attribute.
    /// </summary>
    /// <param name="retrySeconds"></param>
    public RpcProxyRetrySecondsAttribute(int retrySeconds)
    {
      // Zero turns retrying off.
      RetrySeconds = retrySeconds;
    }
  }
}
