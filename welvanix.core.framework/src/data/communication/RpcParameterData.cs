namespace welvanix.core.framework.data.communication
{

  /// <summary>
  /// Represents a parameter of a remote procedure call.
  /// </summary>
  public sealed class RpcParameterData
  {
    /// <summary>
    /// Creates a new parameter.
    /// </summary>
    /// <param name="parameterName">The parameter name.</param>
    /// <param name="parameterValue">The parameter value.</param>
    public RpcParameterData(string parameterName, string parameterValue)
    {
      // Both values are stored as strings; the receiver has to convert them to the method's
      // parameter types.
      ParameterName = parameterName;
      ParameterValue = parameterValue;
    }

    /// <summary>
    /// The parameter name.
    /// </summary>
    public string ParameterName { get; set; }

    /// <summary>
    /// The parameter value.
    /// </summary>
    public string ParameterValue { get; set; }
  }

} // end of namespace
