namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Represents the result of a task.
  /// </summary>
  public sealed class TaskPipelineTaskResult
  {
    /// <summary>
    /// <c>true</c> if the pipeline definition has been changed by the task, for example if new.
    /// </summary>
    public bool PipelineDefinitionChanged { get; set; }

    /// <summary>
    /// New tasks startted/configured by the task finished.
    /// </summary>
    public TaskConfigurationData[] NextTasks { get; set; }
  }

} // end of namespace
