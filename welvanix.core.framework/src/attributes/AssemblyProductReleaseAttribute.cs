using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Defines the release of the product for the configured assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
  public sealed class AssemblyProductReleaseAttribute : Attribute
  {
    /// <summary>
    /// Only one instance per assembly is useful; the setter lets the value be replaced after
    /// construction.
    /// </summary>
    public string Release { get; set; }

    public AssemblyProductReleaseAttribute(string release)
    {
      Release = release;
    }
  }
}
