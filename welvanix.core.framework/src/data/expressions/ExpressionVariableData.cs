namespace welvanix.core.framework.data.expressions
{
  /// <summary>
  /// Represents the data of an expression variable.
  /// </summary>
  public sealed class ExpressionVariableData
  {
    /// <summary>
    /// The name of the variable.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The value of the variable.
    /// </summary>
    public object Value { get; }

    /// <summary>
    /// Creates a new expression variable.
    /// </summary>
    /// <param name="name">The name of the variable.</param>
    /// <param name="value">The value of the variable.</param>
    public ExpressionVariableData(string name, object value)
    {
      // Name and Value are set only here; the properties have no setters, so an instance cannot
      // change after construction.
      Name = name;
      Value = value;
    }
  }

} // end of namespace
