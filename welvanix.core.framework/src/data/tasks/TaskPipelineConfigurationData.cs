using System;

using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.tasks
{

  /// <summary>
  /// The configuration object of the task pipeline.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineConfigurationData
  {
    /// <summary>
    /// The pipeline configuration (Initial variables...).
    /// </summary>
    public Object PipelineConfiguration { get; set; }

    /// <summary>
    /// Optional tool ids of the tools which are need to export.
    /// </summary>
    public string[] ToolIds { get; set; }

    /// <summary>
    /// The user id to create the task pipeline for.
    /// </summary>
    public int UserId { get; set; } = 0;
  }

} // end of namespace
