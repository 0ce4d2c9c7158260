using System;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Snapshot of a pipeline's progress. A task id appears in at most one of FinishedTaskIds,
  /// ExecutingTaskIds and WaitingTaskIds.
  /// </summary>
  public sealed class TaskPipelineStatusData
  {
    /// <summary>
    /// Gets or sets the task start date and time.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Gets or sets the number of seconds since the task started.
    /// </summary>
    public Int32 ExecutionSeconds { get; set; } = 0;

    /// <summary>
    /// Gets or sets the ids of all finished tasks.
    /// </summary>
    public string[] FinishedTaskIds { get; set; }

    /// <summary>
    /// Gets or sets the ids of all executing tasks.
    /// </summary>
    public string[] ExecutingTaskIds { get; set; }

    /// <summary>
    /// Gets or sets the ids of all waiting tasks.
    /// </summary>
    public string[] WaitingTaskIds { get; set; }

    /// <summary>
    /// Gets or sets a flag indicating if the pipeline is failed (canceled or at least one task is failed).
    /// </summary>
    public bool IsFailed { get; set; } = false;
  }

} // end of namespace
