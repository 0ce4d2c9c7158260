using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.system
{

  /// <summary>
  /// Represents th data of the health of a logical T-system.
  /// </summary>
  [PocoClass]
  public sealed class SystemHealthData
  {
    /// <summary>
    /// Gets or sets the system health state.
    /// </summary>
    public int SystemHealthState { get; set; } = 0;

    /// <summary>
    /// Gets or sets a bitmask of active component types.
    /// </summary>
    public int ActiveComponentTypes { get; set; } = 0;

    /// <summary>
    /// Gets or sets a bitmask of component types with errors.
    /// </summary>
    public int ErrorComponentTypes { get; set; } = 0;

    /// <summary>
    /// Gets or sets the health of all components of the system.
    /// </summary>
    public ComponentHealthData[] Components { get; set; }
  }

} // end of namespace
