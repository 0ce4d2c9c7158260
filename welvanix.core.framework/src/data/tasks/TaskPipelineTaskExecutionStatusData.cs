using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Contains the execution status for a task pipeline task.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineTaskExecutionStatusData
  {
    /// <summary>
    /// Gets or sets the unique id.
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// Gets or sets the localized name.
    /// </summary>
    public LanguageStringData Name { get; set; }

    /// <summary>
    /// Gets or sets the localized description.
    /// </summary>
    public LanguageStringData Description { get; set; }

    /// <summary>
    /// Gets or sets the ratio (progress) in percent (1-100).
    /// </summary>
    public int Ratio { get; set; } = 1;

    /// <summary>
    /// Gets or sets the execution state. See <see cref="TaskExecutionState"/>.
    /// </summary>
    public int ExecutionState { get; set; } = 0;

    /// <summary>
    /// Gets or sets the last status message.
    /// </summary>
    public LanguageStringData LastStatusMessage { get; set; }

    /// <summary>
    /// Gets or sets the total number of warnings.
    /// </summary>
    public int ObjectWarningCount { get; set; }

    /// <summary>
    /// Gets or sets the total number of errors.
    /// </summary>
    public int ObjectErrorCount { get; set; }
  }
} // end of namespace
