using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Task ids in Tasks must be unique within this definition. FinishedTaskIds and ParentTaskId in
  /// the items refer to these ids.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineDefinitionData
  {
    /// <summary>
    ///  Type of Pipeline defined using TaskPipelineType.
    /// </summary>
    public int PipelineType { get; set; } = 0;

    /// <summary>
    /// Localized task display name.
    /// </summary>
    public LanguageStringData Name { get; set; }

    /// <summary>
    /// Localized task display description.
    /// </summary>
    public LanguageStringData Description { get; set; }

    /// <summary>
    /// List of tasks to execute.
    /// </summary>
    public TaskPipelineTaskItemConfigurationData[] Tasks { get; set; }
  }

} // end of namespace
