using System;
using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Represents the pipeline execution status.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineExecutionStatusData
  {
    /// <summary>
    /// Gets or sets the task pipeline id.
    /// </summary>
    public Guid TaskPipelineId { get; set; }

    /// <summary>
    /// Gets or sets the pipeline type.
    /// </summary>
    public int PipelineType { get; set; }

    /// <summary>
    /// Gets or sets the pipeline configuration.
    /// </summary>
    public Object Configuration { get; set; }

    /// <summary>
    /// Gets or sets the pipeline name.
    /// </summary>
    public LanguageStringData Name { get; set; }

    /// <summary>
    /// Gets or sets the pipeline description.
    /// </summary>
    public LanguageStringData Description { get; set; }

    /// <summary>
    /// Gets or sets the pipeline start date and time.
    /// </summary>
    public DateTime StartTime { get; set; }

    /// <summary>
    /// Gets or sets the number of seconds since the pipeline was started.
    /// </summary>
    public Int64 ExecutionSeconds { get; set; }

    /// <summary>
    /// Gets or sets the waiting ratio in percent.
    /// </summary>
    public Int32 WaitingRatio { get; set; } = 0;

    /// <summary>
    /// Gets or sets the executing ratio in percent.
    /// </summary>
    public Int32 ExecutingRatio { get; set; } = 0;

    /// <summary>
    /// Gets or sets the finished ratio in percent.
    /// </summary>
    public Int32 FinishedRatio { get; set; } = 0;

    /// <summary>
    /// Gets or sets the execution state. See <see cref="TaskExecutionState"/>.
    /// </summary>
    public int ExecutionState { get; set; } = 0;

    /// <summary>
    /// Gets or sets the result execution state. See <see cref="TaskExecutionState"/>.
    /// </summary>
    public int ResultExecutionState { get; set; } = 0;

    /// <summary>
    /// Gets or sets the total warning count.
    /// </summary>
    public int TotalWarningCount { get; set; } = 0;

    /// <summary>
    /// Gets or sets the total error count.
    /// </summary>
    public int TotalErrorCount { get; set; } = 0;

    /// <summary>
    /// Gets or sets the execution status for all tasks.
    /// </summary>
    public TaskPipelineTaskExecutionStatusData[] TaskExecutionProgress { get; set; }
  }
} // end of namespace
