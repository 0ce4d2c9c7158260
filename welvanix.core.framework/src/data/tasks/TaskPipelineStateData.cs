using System;
using System.Collections.Generic;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// Represents the data of a task pipeline.
  /// </summary>
  public sealed class TaskPipelineStateData
  {
    /// <summary>
    /// The process id of the task pipeline.
    /// </summary>
    public Guid TaskPipelineId { get; set; }

    /// <summary>
    /// Pipeline configuration generated before TaskPipeline creation (if needed).
    /// </summary>
    public object PipelineConfiguration { get; set; }

    /// <summary>
    /// List of started task ids.
    /// </summary>
    public string[] StartedTaskIds { get; set; }

    /// <summary>
    /// List of finished task ids.
    /// </summary>
    public string[] FinishedTaskIds { get; set; }

    /// <summary>
    /// Dictionary of Variables and their Values.
    /// </summary>
    public Dictionary<string, object> Variables { get; set; }
  }

} // end of namespace
