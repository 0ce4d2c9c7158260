/*
 * Schedules report generation as a task pipeline and exposes that operation over RPC.
 * ScheduleReportGeneration wraps the caller's report configuration in a one-item pipeline
 * definition. It then wraps that definition in a top-level pipeline task keyed by a fresh pipeline
 * id and stores it through the task configuration storage to run later. Load registers the service
 * itself as the RPC feature, so remote callers reach this same instance.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using System;

namespace welvanix.technologies.report.services
{
  public sealed class ReportControllerService : Service, IReportController
  {
    [ InjectedService(RunLevel.Activate) ]
    private ITaskConfigurationStorage taskConfigurationStorage;

    [ InjectedService(RunLevel.Activate) ]
    private ITaskPipelineStorage taskPipelineStorage;

    [ InjectedService(RunLevel.Activate) ]
    private ICurrentTime currentTime;

    /// <summary>
    /// Unlike the other injected fields, this one is marked for the Load run level, which is the
    /// stage in which Load below uses it.
    /// </summary>
    [ InjectedService(RunLevel.Load) ]
    private IRpcFeatureRegistration rpcFeatureRegistration;

    /// <summary>
    /// Returns the new pipeline id. The same id is written into the passed configuration, set as
    /// the task's ContextId and sent as the finish notification message, so later events can be
    /// matched to this request.
    /// </summary>
    public Guid ScheduleReportGeneration(ReportTaskConfigurationData reportTaskConfiguration)
    {
      var pipelineId = Guid.NewGuid();

      reportTaskConfiguration.PipelineId = pipelineId;

      // The pipeline holds only this item. It has no prerequisite tasks and no variables, and it
      // carries the report configuration as the parameter of the report creation task.
      var generationTaskItemConfiguration = new TaskPipelineTaskItemConfigurationData
      {
        TaskId = "generateReport",
        FinishedTaskIds = new string[] { },
        VariableCalculationExpressions = new System.Collections.Generic.Dictionary<string, string>(),
        Name = global::welvanix.technologies.report.constants.LanguageString.taskpipeline_item_report_name.ToLanguageString(),
        Description = global::welvanix.technologies.report.constants.LanguageString.taskpipeline_item_report_description.ToLanguageString(),
        Ratio = 1,
        Configuration = new TaskConfigurationData
        {
          ParentTaskId = 0,
          SiteId = 0,
          TaskTypeId = "welvanix.tasks.report.creation",
          Parameter = reportTaskConfiguration
        }
      };

      var generationTaskPipelineDefinition = new TaskPipelineDefinitionData
      {
        PipelineType = 4, // report pipeline (1 analysis, 2 modification)
        Name = global::welvanix.technologies.report.constants.LanguageString.taskpipeline_item_report_name.ToLanguageString(),
        Description = global::welvanix.technologies.report.constants.LanguageString.taskpipeline_item_report_description.ToLanguageString(),
        Tasks = new[] { generationTaskItemConfiguration }
      };

      // Priority compares the schedule's start with the current UTC time. A start 10 seconds ahead
      // gives 10 > 5 and so 0, while a start 3 seconds ahead, now, or already past gives 1.
      var taskConfiguration = new TaskConfigurationData
      {
        ContextId = pipelineId,
        TaskTypeId = "welvanix.taskPipeline",
        Priority = (short)(reportTaskConfiguration.TaskSchedule.StartUtcTime.Subtract(currentTime.GetCurrentUtcTime()).TotalSeconds > 5 ? 0 : 1), // normal priority when scheduled for later, high when it is to run now
        SiteId = 0,
        Parameter = new TaskPipelineTaskParameter
        {
          PipelineConfiguration = reportTaskConfiguration,
          TaskPipelineId = pipelineId,
          IsTaskPipelineCreated = false,
          TaskFinishedNotifyMessage = pipelineId.ToString(),
          Definition = generationTaskPipelineDefinition,
          InitialVariables = new System.Collections.Generic.Dictionary<string, object>()
        },
        ScheduledTime = reportTaskConfiguration.TaskSchedule.StartUtcTime
      };

      taskConfigurationStorage.SaveNewTasks(new[] { taskConfiguration });

      return pipelineId;
    }

    protected override void Load()
    {
      base.Load();

      rpcFeatureRegistration.RegisterRpcFeature("welvanix.reports.controller", () => this, true, false);
    }
  }
}
