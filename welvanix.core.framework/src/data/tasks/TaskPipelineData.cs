using System;
using System.Collections.Generic;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// Runtime state of one pipeline run. The public fields are used directly, and the collections
  /// start empty, so callers can add to them without null checks.
  /// </summary>
  public sealed class TaskPipelineData
  {
    /// <summary>
    /// The process id of the task pipeline.
    /// </summary>
    public Guid pipelineId;

    /// <summary>
    /// Pipeline configuration generated before TaskPipeline creation if needed.
    /// First item for CalculatorPipeline - Calculator Configuration Parameter.
    /// </summary>
    public object pipelineConfiguration;

    /// <summary>
    /// Used for the transfer of pipeline global Variables during the processing of each task.
    /// </summary>
    public Dictionary<string, object> variables = new Dictionary<string, object>();

    /// <summary>
    /// The time the pipeline was started.
    /// </summary>
    public DateTime startTime;

    /// <summary>
    /// The pipeline tasks.
    /// </summary>
    public TaskPipelineDefinitionData taskPipelineDefinition;

    /// <summary>
    /// Result execution state of TaskPipeline.
    /// </summary>
    public int resultExecutionState;

    /// <summary>
    /// Schedule under which this pipeline run was started.
    /// </summary>
    public TaskScheduleData schedule;

    /// <summary>
    /// Contains a list of finished tasks.
    /// </summary>
    public HashSet<string> finishedTaskIds = new HashSet<string>();

    /// <summary>
    /// Contains a list of started task ids.
    /// </summary>
    public HashSet<string> startedTaskIds = new HashSet<string>();

    /// <summary>
    /// Contains the last status message for each task; the key is the task id.
    /// </summary>
    public Dictionary<string, LanguageStringData> taskStatusMessages = new Dictionary<string, LanguageStringData>();

    /// <summary>
    /// Contains a list of task objects with errors for each task; the key is the task id. May be empty.
    /// </summary>
    public Dictionary<string, List<TaskObjectMessagesData>> taskObjectErrors = new Dictionary<string, List<TaskObjectMessagesData>>();

    /// <summary>
    /// Contains a list of task objects with warnings for each task; the key is the task id. May be empty.
    /// </summary>
    public Dictionary<string, List<TaskObjectMessagesData>> taskObjectWarnings = new Dictionary<string, List<TaskObjectMessagesData>>();

    /// <summary>
    /// DateTime.MinValue means the pipeline has not finished yet.
    /// </summary>
    public DateTime finishTime = DateTime.MinValue;
  }

} // end of namespace
