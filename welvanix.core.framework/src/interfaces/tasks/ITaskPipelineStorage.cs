/*
 * Persists task pipelines keyed by Guid. A pipeline is created from its definition, a state
 * notification message, an initial state and a schedule, and then gains types, task item
 * configurations, finished tasks, started task ids, task messages and status messages. Reads cover
 * type, definition, configuration, schedule, variables, status and execution status, and schedules
 * for several pipelines come back as a Dictionary keyed by pipeline id.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using System;
using System.Collections.Generic;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskPipelineStorage : IFeature
   {
      void CreateTaskPipeline(TaskPipelineDefinitionData taskPipelineDefinition, string stateNotificationMessage, TaskPipelineStateData state, TaskScheduleData pipelineSchedule);
      void AddTaskPipelineType(Guid taskPipelineId, int type);
      void AddOrUpdateTaskPipelineTasks(Guid taskPipelineId, TaskPipelineTaskItemConfigurationData[] tasks);
      void AddFinishedTaskPipelineTask(Guid taskPipelineId, string finishedTaskId, TaskConfigurationData finishedTaskConfiguration);
      int GetPipelineType(Guid taskPipelineId);
      TaskPipelineDefinitionData GetPipelineDefinition(Guid taskPipelineId);
      object GetPipelineConfiguration(Guid taskPipelineId);
      TaskScheduleData GetPipelineSchedule(Guid taskPipelineId);
      Dictionary<Guid, TaskScheduleData> GetPipelinesSchedule(Guid[] taskPipelineIds);
      void SetPipelineSchedule(Guid taskPipelineId, TaskScheduleData pipelineSchedule);
      Dictionary<string, object> GetVariables(Guid taskPipelineId);
      TaskPipelineStatusData GetTaskPipelineStatus(Guid taskPipelineId);
      TaskPipelineExecutionStatusData GetTaskPipelineExecutionStatus(Guid taskPipelineId);
      /// <summary>
      /// Evaluates an expression string for a named variable of one pipeline and returns the value
      /// as an object.
      /// </summary>
      object CalculatePipelineVariable(Guid taskPipelineId, string variableName, string expression);
      void AddExecutingTaskMessages(Guid taskPipelineId, string taskId, TaskPipelineTaskMessageData[] warnings, TaskPipelineTaskMessageData[] errors);
      void SetExecutingTaskStatusMessage(Guid taskPipelineId, string taskId, LanguageStringData statusMessage);
      void SetResultExecutionState(Guid taskPipelineId, int resultExecutionState);
      bool AddStartedTaskId(Guid taskPipelineId, string startedTaskId);
      void DeleteTaskPipeline(Guid taskPipelineId);

      /// <summary>
      /// Takes no pipeline id and returns execution statuses as an array.
      /// </summary>
      TaskPipelineExecutionStatusData[] GetTaskPipelineExecutionStatusList();

      /// <summary>
      /// Both message reads default technologyId and nativeCode to 0, startIndex to 0 and count to
      /// Int32.MaxValue, so a call with just pipeline and task ids asks for a page starting at
      /// index 0 with no practical size limit.
      /// </summary>
      TaskObjectMessagesData[] GetTaskWarningMessages(Guid taskPipelineId, string taskId, int technologyId = 0, int nativeCode = 0, int startIndex = 0, int count = Int32.MaxValue);
      TaskObjectMessagesData[] GetTaskErrorMessages(Guid taskPipelineId, string taskId, int technologyId = 0, int nativeCode = 0, int startIndex = 0, int count = Int32.MaxValue);
   }
}
