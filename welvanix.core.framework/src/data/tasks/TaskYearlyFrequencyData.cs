using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Yearly schedule. Month selects the month; the remaining fields follow the same DayOfMonthMode
  /// rules as the monthly frequency.
  /// </summary>
  [PocoClass]
  public sealed class TaskYearlyFrequencyData
  {
    /// <summary>
    /// Gets or sets the month for the task to be executed. See <see cref="Month"/>.
    /// </summary>
    public Int32 Month { get; set; }

    /// <summary>
    /// Represents the mode for specifying day of the month. Refer to DayOfMonthMode enum for possible values.
    /// </summary>
    public Int32 DayOfMonthMode { get; set; }

    /// <summary>
    /// Represents the day of month used when DayOfMonthMode is <see cref="DayOfMonthMode.SpecificDayOfMonth"/>.
    /// </summary>
    public Int32 DayOfMonth { get; set; }

    /// <summary>
    /// Represents the day of week used when DayOfMonthMode is <see cref="DayOfMonthMode.SpecificDayOfWeek"/>.
    /// </summary>
    public Int32 DayOfWeek { get; set; } = 0;

    /// <summary>
    /// Represents the week of month used when DayOfMonthMode is <see cref="DayOfMonthMode.SpecificDayOfWeek"/>.
    /// </summary>
    public Int32 WeekOfMonth { get; set; } = 0;
  }

} // end of namespace
