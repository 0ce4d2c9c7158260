using System;

namespace welvanix.core.framework.attributes
{
  /// <summary>
  /// Applies to service methods to define limits for the call duration until when observers will create notifications.
  /// </summary>
  public sealed class ObserveMethodCallsAttribute : Attribute
  {
    /// <summary>
    /// The maximum expected time for a call until when observers will be created.
    /// </summary>
    public TimeSpan MaxCallDuration { get; private set; }

    /// <summary>
    /// A new instance of the maximum expected call duration.
    /// </summary>
    /// <param name="maxCallDurationSeconds">The number of seconds.</param>
    public ObserveMethodCallsAttribute(int maxCallDurationSeconds)
    {
      // Seconds are turned into a TimeSpan; 90 gives 1.5 minutes, and zero or negative values are
      // accepted unchanged.
      MaxCallDuration = TimeSpan.FromSeconds(maxCallDurationSeconds);
    }
  }
}
