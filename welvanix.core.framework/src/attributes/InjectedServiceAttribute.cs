using System;
using welvanix.core.framework.constants.services;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// A mark attribute for a property that requires the automatic injection of a service.
  /// </summary>
  public sealed class InjectedServiceAttribute : Attribute
  {
    /// <summary>
    /// The run level of the injected service during the start of the service manager.
    /// </summary>
    public RunLevel RunLevel { get; }

    /// <summary>
    /// A new instance of the attribute.
    /// </summary>
    /// <param name="runLevel"></param>
    public InjectedServiceAttribute(RunLevel runLevel)
    {
      // Sets during which run level of service manager start-up the injected service is expected.
      RunLevel = runLevel;
    }
  }
}
