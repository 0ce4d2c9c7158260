namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents a remote procedure call request.
  /// </summary>
  public sealed class RpcRequestData
  {
    /// <summary>
    /// Parameterless constructor for deserialization; public callers use the full constructor.
    /// </summary>
    internal RpcRequestData()
    {
    }

    /// <summary>
    /// Creates a new request.
    /// </summary>
    public RpcRequestData(string requestId, string responseExchangeName, string responseExchangeKey, string serviceName, string methodName, RpcParameterData[] parameters)
    {
      // ResponseExchangeName and ResponseExchangeKey tell the callee where to send the
      // RpcResponseData. RequestId is echoed back so the caller can match the reply.
      RequestId = requestId;
      ResponseExchangeName = responseExchangeName;
      ResponseExchangeKey = responseExchangeKey;
      ServiceName = serviceName;
      MethodName = methodName;
      Parameters = parameters;
    }

    /// <summary>
    /// The unique request id.
    /// </summary>
    public string RequestId { get; set; }

    /// <summary>
    /// The name of the exchange the response is sent to.
    /// </summary>
    public string ResponseExchangeName { get; set; }

    /// <summary>
    /// The key used to send the response.
    /// </summary>
    public string ResponseExchangeKey { get; set; }

    /// <summary>
    /// The name of the called service.
    /// </summary>
    public string ServiceName { get; set; }

    /// <summary>
    /// The name of the called method.
    /// </summary>
    public string MethodName { get; set; }

    /// <summary>
    /// The method parameters.
    /// </summary>
    public RpcParameterData[] Parameters { get; set; }
  }

} // end of namespace
