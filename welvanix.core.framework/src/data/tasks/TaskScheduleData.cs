using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Represents a schedule.
  /// </summary>
  [PocoClass]
  public sealed class TaskScheduleData
  {
    /// <summary>
    /// Gets or sets the task schedule unique id. May be <see cref="Guid.Empty"/> for tasks.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// Gets or sets the task schedule type. See <see cref="TaskScheduleType"/>.
    /// </summary>
    public Int32 Type { get; set; } = 1;

    /// <summary>
    /// Gets or sets the time the recurrence should take place. The start date is stored in UTC.
    /// </summary>
    public DateTime StartUtcTime { get; set; }

    /// <summary>
    /// Gets or sets the repeat every option. For example a value of 3 with the daily frequency would create an schedule that runs every 3 days.
    /// For Weekly: Recur every specified week(s); the default value is 1, meaning that the schedule repeats every week.
    /// For Monthly: Repeat every Specified month(s); the default value is 1, meaning that the schedule repeats every month.
    /// For Yearly: Repeat every Specified year(s); the default value is 1, meaning that the schedule repeats every year.
    /// </summary>
    public Int32 RepeatEvery { get; set; } = 1;

    /// <summary>
    /// Gets or sets the schedule frequency. It specifies the time unit for repeating the tasks. See <see cref="TaskScheduleFrequency"/>.
    /// </summary>
    public Int32 ScheduleFrequency { get; set; }

    /// <summary>
    /// Gets or sets the weekly frequency settings. Can be null if <see cref="ScheduleFrequency"/> is not set to <see cref="TaskScheduleFrequency.Weekly"/>.
    /// </summary>
    public TaskWeeklyFrequencyData WeeklyFrequency { get; set; }

    /// <summary>
    /// Gets or sets the monthly frequency settings. Can be null if <see cref="ScheduleFrequency"/> is not set to <see cref="TaskScheduleFrequency.Monthly"/>.
    /// </summary>
    public TaskMonthlyFrequencyData MonthlyFrequency { get; set; }

    /// <summary>
    /// Gets or sets the yearly frequency settings. Can be null if <see cref="ScheduleFrequency"/> is not set to <see cref="TaskScheduleFrequency.Yearly"/>.
    /// </summary>
    public TaskYearlyFrequencyData YearlyFrequency { get; set; }

    /// <summary>
    /// Gets or sets the schedule exceptions. May not be null, but empty.
    /// </summary>
    public TaskScheduleExceptionData[] TaskScheduleExceptions { get; set; } = new TaskScheduleExceptionData[] { };
  }

} // end of namespace
