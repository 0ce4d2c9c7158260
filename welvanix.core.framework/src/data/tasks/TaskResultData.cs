using System;

using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Represents the result of a task.
  /// </summary>
  [Serializable]
  [PocoClass]
  public sealed class TaskResultData
  {
    /// <summary>
    /// The task id.
    /// </summary>
    public Int64 TaskId { get; set; }

    /// <summary>
    /// The type id of the task.
    /// </summary>
    public String TaskTypeId { get; set; }

    /// <summary>
    /// The state of the executed task.
    /// </summary>
    public Int32 TaskState { get; set; }

    /// <summary>
    /// If set to true or if the <see cref="Errors"/> array contains at least one element no next tasks...
    /// </summary>
    public bool RemoveThisTasks { get; set; } = false;

    /// <summary>
    /// TaskErrors if exists.
    /// </summary>
    public LanguageStringData[] Errors { get; set; } = new LanguageStringData[] { };

    /// <summary>
    /// Additional task result data.
    /// </summary>
    public object Value { get; set; }
  }

} // end of namespace
