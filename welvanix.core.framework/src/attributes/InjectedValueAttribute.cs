using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Defines a configuration path for an injected value.
  /// </summary>
  public sealed class InjectedValueAttribute : Attribute
  {
    public string Path { get; }

    public object DefaultValue { get; }

    /// <summary>
    /// The default may be null and is not checked against the path's type here.
    /// </summary>
    public InjectedValueAttribute(string path, object defaultValue)
    {
      Path = path;
      DefaultValue = defaultValue;
    }
  }
}
