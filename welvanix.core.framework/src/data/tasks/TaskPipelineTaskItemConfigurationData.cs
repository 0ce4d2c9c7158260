using System;
using welvanix.core.framework.attributes;

using welvanix.core.framework.data.localization;

namespace welvanix.core.framework.data.tasks
{
  /// <summary>
  /// One task entry of a pipeline definition. The task starts only after every id in
  /// FinishedTaskIds has finished. After success, VariableCalculationExpressions is evaluated, then
  /// RemoveFromPipelineExpression. Ratio gives this task's share of progress, from 1 to 100.
  /// </summary>
  [PocoClass]
  public sealed class TaskPipelineTaskItemConfigurationData
  {
    /// <summary>
    /// the id of the parent task.
    /// </summary>
    public string ParentTaskId { get; set; } = null;

    /// <summary>
    /// Ids of the task which need to finished.
    /// </summary>
    public String[] FinishedTaskIds { get; set; }

    /// <summary>
    /// The unique id of the task. The id must be unique in the pipeline but not between multiple pipelines.
    /// </summary>
    public string TaskId { get; set; } = null;

    /// <summary>
    /// Gets or sets the ratio (progress) in percent (1-100).
    /// </summary>
    public Int32 Ratio { get; set; } = 1;

    /// <summary>
    /// status flag to represent hidden task or not, 
    /// when task is hidden no message will be populated for starting the actual task.
    /// </summary>
    public Boolean IsHidden { get; set; } = false;

    /// <summary>
    /// Localized task display name.
    /// </summary>
    public LanguageStringData Name { get; set; }

    /// <summary>
    /// Localized task display description.
    /// </summary>
    public LanguageStringData Description { get; set; }

    /// <summary>
    /// Task configuration of this task.
    /// This parameter is used to create the task by the task system.
    /// </summary>
    public TaskConfigurationData Configuration { get; set; }

    /// <summary>
    /// Contains a dictionary representing the variable name (as key) to expression relationship.
    /// On task successfull completion the related expression is calculated and set to the variable (as value).
    /// </summary>
    public System.Collections.Generic.Dictionary<string, string> VariableCalculationExpressions { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

    /// <summary>
    /// Contains the start message of the task.
    /// </summary>
    public String StartLogMessage { get; set; }

    /// <summary>
    /// Contains the finish message of the task.
    /// </summary>
    public String FinishLogMessage { get; set; }

    /// <summary>
    /// If this expression is not null/empty it will be evaluated after the variable calculation
    /// and if the result is true the current task will be removed from pipeline as side effect that is accomplished.
    /// </summary>
    public String RemoveFromPipelineExpression { get; set; }
  }

} // end of namespace
