using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.system
{

  /// <summary>
  /// Represents th data of the health of a component.
  /// </summary>
  [PocoClass]
  public sealed class ComponentHealthData
  {
    /// <summary>
    /// Gets or sets the component type of the component.
    /// </summary>
    public int ComponentType { get; set; } = 0;

    /// <summary>
    /// Gets or sets the component health state.
    /// </summary>
    public int ComponentHealthState { get; set; } = 0;

    /// <summary>
    /// Gets or sets the count of active micro services.
    /// </summary>
    public int ActiveMicroServiceCount { get; set; } = 0;

    /// <summary>
    /// Gets or sets the health of all services.
    /// </summary>
    public MicroServiceHealthData[] MicroServices { get; set; }
  }

} // end of namespace
