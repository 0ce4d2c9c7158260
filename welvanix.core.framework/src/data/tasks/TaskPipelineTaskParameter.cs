using System;
using System.Collections.Generic;

using welvanix.core.framework.interfaces.tasks;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Parameter passed to each task of a pipeline. It carries the pipeline id, definition and
  /// next-task data, and TaskSchedule defaults to a new schedule, so it is never null unless it is
  /// set to null.
  /// </summary>
  public sealed class TaskPipelineTaskParameter : ITaskScheduleSeries
  {
    /// <summary>
    /// Gets or sets the unique task pipeline id.
    /// </summary>
    public Guid TaskPipelineId { get; set; }

    /// <summary>
    /// True if the current task is the task which had created the pipeline.
    /// </summary>
    public bool IsTaskPipelineCreated { get; set; }

    /// <summary>
    /// Pipeline configuration generated before TaskPipeline creation (if needed).
    /// The <see cref="TaskPipelineData.pipelineConfiguration"/> can be used for that.
    /// </summary>
    public object PipelineConfiguration { get; set; }

    /// <summary>
    /// The definition and configuration of the pipeline.
    /// </summary>
    public TaskPipelineDefinitionData Definition { get; set; }

    /// <summary>
    /// The parameter used to add to the  <see cref="TaskPipelineConfigurationData"/> for next task execution.
    /// </summary>
    public string TaskFinishedNotifyMessage { get; set; }

    /// <summary>
    /// Next <see cref="TaskPipelineDefinitionData"/> to Execute ,This task will be executed on next execution of task pipeline.
    /// </summary>
    public string NextPipelineTaskId { get; set; }

    /// <summary>
    /// Next  <see cref="TaskPipelineDefinitionData"/> to Execute
    /// </summary>
    public TaskConfigurationData NextPipelineTask { get; set; }

    /// <summary>
    /// Message of the start of the task...
    /// </summary>
    public String NextPipelineTaskStartLogMessage { get; set; }

    /// <summary>
    /// Message of the end of the task...
    /// </summary>
    public String NextPipelineTaskFinishLogMessage { get; set; }

    /// <summary>
    /// Initial setting of variables used as expression variables.
    /// </summary>
    public Dictionary<String, Object> InitialVariables { get; set; }

    /// <summary>
    /// Represents TaskScheduleData
    /// </summary>
    public TaskScheduleData TaskSchedule { get; set; } = new TaskScheduleData();
  }

} // end of namespace
