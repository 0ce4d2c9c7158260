using System;

namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents a remote procedure call response.
  /// </summary>
  public sealed class RpcResponseData
  {
    /// <summary>
    /// The values of ResponseType. A keep-alive carries neither Result nor Exception, so receivers
    /// must check the type before reading either.
    /// </summary>
    public const int ResponseTypeResult = 0;
    public const int ResponseTypeException = 1;
    public const int ResponseTypeKeepAlive = 2;

    /// <summary>
    /// The id of the request this response belongs to.
    /// </summary>
    public string RequestId { get; set; }

    /// <summary>
    /// The response type (<see cref="ResponseTypeResult"/>, <see cref="ResponseTypeException"/> or <see cref="ResponseTypeKeepAlive"/>).
    /// </summary>
    public int ResponseType { get; set; }

    /// <summary>
    /// The result of the call.
    /// </summary>
    public object Result { get; set; }

    /// <summary>
    /// The exception thrown by the call.
    /// </summary>
    public Exception Exception { get; set; }

    /// <summary>
    /// Parameterless constructor for deserialization. It leaves ResponseType 0, which is
    /// ResponseTypeResult.
    /// </summary>
    internal RpcResponseData()
    {
    }

    /// <summary>
    /// Creates a keep alive response.
    /// </summary>
    public RpcResponseData(string requestId)
    {
      // The single-string overload creates a keep-alive, not a result. Passing a string result
      // therefore needs the object overload, for example a cast to object.
      RequestId = requestId;
      ResponseType = ResponseTypeKeepAlive;
      Result = null;
      Exception = null;
    }

    /// <summary>
    /// Creates a result response.
    /// </summary>
    public RpcResponseData(string requestId, object result)
    {
      RequestId = requestId;
      ResponseType = ResponseTypeResult;
      Result = result;
      Exception = null;
    }

    /// <summary>
    /// Creates an exception response.
    /// </summary>
    public RpcResponseData(string requestId, Exception exception)
    {
      RequestId = requestId;
      ResponseType = ResponseTypeException;
      Result = null;
      Exception = exception;
    }
  }

} // end of namespace
