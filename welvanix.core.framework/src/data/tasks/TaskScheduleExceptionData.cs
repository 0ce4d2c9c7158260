using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Represents a task schedule exception.
  /// </summary>
  [PocoClass]
  public sealed class TaskScheduleExceptionData
  {
    ///<summary>
    /// Gets or sets the date and time of the schedule which should be modified or skipped.
    ///</summary>
    public DateTime PlannedStartTime { get; set; }

    ///<summary>
    /// Gets or sets a flag which indicates if the task execution should be skipped.
    ///</summary>
    public bool SkipExecution { get; set; }

    ///<summary>
    /// Gets or sets the changed start time of the task. Should not be set when executing should be skipped.
    ///</summary>
    public DateTime ChangedStartTime { get; set; }
  }

} // end of namespace
