// Stand-in for SQL Server: the task pipeline storage in memory, in place of 019's MsSqlTaskPipelineStorageService.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskPipeline;

namespace welvanix.storages.inMemory.services
{
    /// <summary>
    /// Serves the project's own TaskPipelineStorage (which holds the pipeline logic and sends the events) over the
    /// pipelines kept here.
    /// </summary>
    public sealed class InMemoryTaskPipelineStorageService : InMemoryStorageService, ITaskPipelineStorage
    {
        private readonly ConcurrentDictionary<Guid, TaskPipelineData> pipelines = new ConcurrentDictionary<Guid, TaskPipelineData>();
        private TaskPipelineStorage storage;

        protected override string[] ServiceNames { get; } = { "welvanix.services.tasks.storage.taskPipeline" };

        /// <summary>The storage is made before the RPC names are registered, so no call finds it missing.</summary>
        protected override void Load()
        {
            storage = new TaskPipelineStorage(ServiceManager, () => pipelines.Values.ToArray(), id => pipelines.TryGetValue(id, out var pipeline) ? pipeline : null,
                (id, pipeline) => pipelines[id] = pipeline, (id, pipeline) => pipelines[id] = pipeline, id => pipelines.TryRemove(id, out _));
            base.Load();
        }

        public void CreateTaskPipeline(TaskPipelineDefinitionData taskPipelineDefinition, string stateNotificationMessage, TaskPipelineStateData state, TaskScheduleData pipelineSchedule) =>
            storage.CreateTaskPipeline(taskPipelineDefinition, stateNotificationMessage, state, pipelineSchedule);
        public void AddTaskPipelineType(Guid taskPipelineId, int type) => storage.AddTaskPipelineType(taskPipelineId, type);
        public void AddOrUpdateTaskPipelineTasks(Guid taskPipelineId, TaskPipelineTaskItemConfigurationData[] tasks) => storage.AddOrUpdateTaskPipelineTasks(taskPipelineId, tasks);
        public void AddFinishedTaskPipelineTask(Guid taskPipelineId, string finishedTaskId, TaskConfigurationData finishedTaskConfiguration) =>
            storage.AddFinishedTaskPipelineTask(taskPipelineId, finishedTaskId, finishedTaskConfiguration);
        public int GetPipelineType(Guid taskPipelineId) => storage.GetPipelineType(taskPipelineId);
        public TaskPipelineDefinitionData GetPipelineDefinition(Guid taskPipelineId) => storage.GetPipelineDefinition(taskPipelineId);
        public object GetPipelineConfiguration(Guid taskPipelineId) => storage.GetPipelineConfiguration(taskPipelineId);
        public TaskScheduleData GetPipelineSchedule(Guid taskPipelineId) => storage.GetPipelineSchedule(taskPipelineId);
        public Dictionary<Guid, TaskScheduleData> GetPipelinesSchedule(Guid[] taskPipelineIds) => storage.GetPipelinesSchedule(taskPipelineIds);
        public void SetPipelineSchedule(Guid taskPipelineId, TaskScheduleData pipelineSchedule) => storage.SetPipelineSchedule(taskPipelineId, pipelineSchedule);
        public Dictionary<string, object> GetVariables(Guid taskPipelineId) => storage.GetVariables(taskPipelineId);
        public TaskPipelineStatusData GetTaskPipelineStatus(Guid taskPipelineId) => storage.GetTaskPipelineStatus(taskPipelineId);
        public TaskPipelineExecutionStatusData GetTaskPipelineExecutionStatus(Guid taskPipelineId) => storage.GetTaskPipelineExecutionStatus(taskPipelineId);
        public object CalculatePipelineVariable(Guid taskPipelineId, string variableName, string expression) => storage.CalculatePipelineVariable(taskPipelineId, variableName, expression);
        public void AddExecutingTaskMessages(Guid taskPipelineId, string taskId, TaskPipelineTaskMessageData[] warnings, TaskPipelineTaskMessageData[] errors) =>
            storage.AddExecutingTaskMessages(taskPipelineId, taskId, warnings, errors);
        public void SetExecutingTaskStatusMessage(Guid taskPipelineId, string taskId, LanguageStringData statusMessage) => storage.SetExecutingTaskStatusMessage(taskPipelineId, taskId, statusMessage);
        public void SetResultExecutionState(Guid taskPipelineId, int resultExecutionState) => storage.SetResultExecutionState(taskPipelineId, resultExecutionState);
        public bool AddStartedTaskId(Guid taskPipelineId, string startedTaskId) => storage.AddStartedTaskId(taskPipelineId, startedTaskId);
        public void DeleteTaskPipeline(Guid taskPipelineId) => storage.DeleteTaskPipeline(taskPipelineId);
        public TaskPipelineExecutionStatusData[] GetTaskPipelineExecutionStatusList() => storage.GetTaskPipelineExecutionStatusList();
        public TaskObjectMessagesData[] GetTaskWarningMessages(Guid taskPipelineId, string taskId, int technologyId = 0, int nativeCode = 0, int startIndex = 0, int count = int.MaxValue) =>
            storage.GetTaskWarningMessages(taskPipelineId, taskId, technologyId, nativeCode, startIndex, count);
        public TaskObjectMessagesData[] GetTaskErrorMessages(Guid taskPipelineId, string taskId, int technologyId = 0, int nativeCode = 0, int startIndex = 0, int count = int.MaxValue) =>
            storage.GetTaskErrorMessages(taskPipelineId, taskId, technologyId, nativeCode, startIndex, count);
    }
}
