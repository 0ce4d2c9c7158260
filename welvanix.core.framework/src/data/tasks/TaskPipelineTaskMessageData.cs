using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Represents a task pipeline task message.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineTaskMessageData
  {
    /// <summary>
    /// An identifier of a related object. Can be null if <see cref="Message"/> isn't an object error.
    /// </summary>
    public string RelatedObjectReference { get; set; }

    /// <summary>
    /// The object type of the related object represented by <see cref="RelatedObjectReference"/>.
    /// </summary>
    public Int32 RelatedObjectType { get; set; }

    /// <summary>
    /// The technology Id of the related object represented by <see cref="RelatedObjectReference"/>.
    /// </summary>
    public Int32 RelatedObjectTechnologyId { get; set; }

    /// <summary>
    /// The message from the task.
    /// </summary>
    public MessageData Message { get; set; }
  }

} // end of namespace
