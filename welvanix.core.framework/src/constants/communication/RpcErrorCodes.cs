namespace welvanix.core.framework.constants.communication
{
  /// <summary>
  /// Holds well known constants for Rpc error codes.
  /// </summary>
  public static class RpcErrorCodes
  {
    /// <summary>
    /// The call was successful.
    /// </summary>
    public const int Success = 0;

    /// <summary>
    /// The Rpc server channel is not connected.
    /// </summary>
    public const int NotConnected = 1;

    /// <summary>
    /// The call was rejected by the called service.
    /// </summary>
    public const int AccessDenied = 2;

    /// <summary>
    /// In answer to a Rpc call, the framework received a different protocol message than it expected.
    /// </summary>
    public const int WrongProtocol = 3;

    /// <summary>
    /// The call was accepted but not served within the timeout of the Rpc server or the proxy.
    /// </summary>
    public const int Timeout = 4;
    
    /// <summary>
    /// There was no accepting consumer found for the routing key of the call.
    /// </summary>
    public const int NoConsumer = 5;
  }
}
