using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Represents the task object messages.
  /// </summary>
  [PocoClass]
  public sealed class TaskObjectMessagesData
  {
    /// <summary>
    /// An identifier of a related object of a task pipeline. Can be null if no "objectError" has been detected.
    /// </summary>
    public string RelatedObjectReference { get; set; }

    /// <summary>
    /// The object type of the related object represented by <see cref="RelatedObjectReference"/>.
    /// </summary>
    public int RelatedObjectType { get; set; }

    /// <summary>
    /// The technology Id of the related object represented by <see cref="RelatedObjectReference"/>.
    /// </summary>
    public int RelatedObjectTechnologyId { get; set; }

    /// <summary>
    /// The messages requested for this task.
    /// </summary>
    public LanguageStringData[] Messages { get; set; }
  }

} // end of namespace
