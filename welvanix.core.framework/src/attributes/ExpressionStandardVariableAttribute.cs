using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Indicates that the variable at the given path is provided by default to expression evaluation.
  /// </summary>
  public sealed class ExpressionStandardVariableAttribute : Attribute
  {
    /// <summary>
    /// Path under which the variable is provided to expression evaluation.
    /// </summary>
    public string Path { get; }

    public ExpressionStandardVariableAttribute(string path)
    {
      Path = path;
    }
  }
}
