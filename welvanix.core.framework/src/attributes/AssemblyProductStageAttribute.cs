using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Defines the stage of the product for the configured assembly.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, Inherited = false)]
  public sealed class AssemblyProductStageAttribute : Attribute
  {
    /// <summary>
    /// Only one instance per assembly is useful; the setter lets the value be replaced after
    /// construction.
    /// </summary>
    public string Stage { get; set; }

    public AssemblyProductStageAttribute(string stage)
    {
      Stage = stage;
    }
  }
}
