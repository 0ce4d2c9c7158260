using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using welvanix.suite.core.data;
using System;
using System.Collections.Generic;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This interface defines method to start tools.
    /// </summary>
    public interface IToolController : IFeature
    {
        /// <summary>
        /// Gets the executing tool collections.
        /// </summary>
        /// <returns></returns>
        ToolCollectionStartInfoData[] GetExecutingToolCollections();

        /// <summary>
        /// Starts the tools.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="toolIds"></param>
        /// <param name="toolCollectionId"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="toolConfiguration"></param>
        /// <param name="isManuallyStarted"></param>
        /// <param name="taskSchedule"></param>
        /// <param name="toolsFinishedNotifyMessage"></param>
        void StartToolCollection(int userId, Guid toolCollectionId, string[] toolIds,
                                 string name, string description, object toolConfiguration,
                                 string toolsFinishedNotifyMessage,
                                 bool isManuallyStarted = false, TaskScheduleData taskSchedule = null);

        /// <summary>
        /// Sets the tool schedule.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        /// <param name="schedule"></param>
        /// <returns></returns>
        bool SetToolSchedule(Guid toolCollectionId, TaskScheduleData schedule);

        /// <summary>
        /// Gets the tool schedule.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        /// <returns></returns>
        TaskScheduleData GetToolSchedule(Guid toolCollectionId);

        /// <summary>
        /// Gets the tool schedules contained in the specified interval.
        /// </summary>
        /// <param name="toolCollectionIds"></param>
        /// <param name="intervalStartTime"></param>
        /// <param name="intervalEndTime"></param>
        /// <param name="includeCalculated"></param>
        /// <returns></returns>
        Dictionary<Guid, TaskScheduleData[]> GetToolsSchedules(Guid[] toolCollectionIds, DateTime intervalStartTime,
                                                               DateTime intervalEndTime, bool includeCalculated);

        /// <summary>
        /// Gets the schedule task configurations for pending or in progress cleanup executions.
        /// </summary>
        /// <returns></returns>
        TaskConfigurationData[] GetScheduledPipelineTaskConfigurations();

        /// <summary>
        /// Cancels a tool execution.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        void CancelToolCollectionExecution(Guid toolCollectionId);
    }
}
