using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Represents the configuration of a task.
  /// </summary>
  [PocoClass]
  public sealed class TaskConfigurationData
  {
    /// <summary>
    /// The id of a task which has no id assigned yet.
    /// </summary>
    public const Int64 InvalidId = -1L;

    /// <summary>
    /// The parent id of a task which has no parent.
    /// </summary>
    public const Int64 RootParentId = 0L;

    /// <summary>
    /// Gets or sets the id of the task. If -1 the task system will assign an id.
    /// </summary>
    public Int64 Id { get; set; }

    /// <summary>
    /// Gets or sets the id of the parent task or <see cref="RootParentId"/> if the task has no parent.
    /// </summary>
    public Int64 ParentTaskId { get; set; } = RootParentId;

    /// <summary>
    /// Gets or sets the id of the task context. All tasks which use the same id belong to the same logical task.
    /// </summary>
    public Guid ContextId { get; set; }

    /// <summary>
    /// Gets or sets the date and time the task should be executed.
    /// </summary>
    public DateTime ScheduledTime { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Gets or sets the type id of the task.
    /// </summary>
    public string TaskTypeId { get; set; }

    /// <summary>
    /// Gets or sets the priority. -1 = low, 0 = normal, 1 = high.
    /// </summary>
    public Int16 Priority { get; set; }

    /// <summary>
    /// Gets or sets the unique id of the organization the task is belonging to. May be empty if no organization is assigned.
    /// </summary>
    public Int32 OrganizationId { get; set; }

    /// <summary>
    /// Gets or sets the unique id of the site the task is belonging to. May be 0 if no site is assigned.
    /// </summary>
    public Int32 SiteId { get; set; }

    /// <summary>
    /// Gets or sets the task parameter. May be null.
    /// </summary>
    public Object Parameter { get; set; }

    /// <summary>
    /// Gets or sets result of previous task in TaskPipeline. May be null.
    /// </summary>
    public TaskResultData PreviousResult { get; set; }

    /// <summary>
    /// Gets or sets the finished notification message.
    /// </summary>
    public String FinishedNotifyMessage { get; set; }
  }
} // end of namespace
