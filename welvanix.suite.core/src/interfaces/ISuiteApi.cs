using System;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.services;
using welvanix.suite.core.data;
using welvanix.technologies.core.data.analyzer;

namespace welvanix.suite.core.interfaces
{
    /// <summary>
    /// This class defines method to configurate and execute the WELVANIX Suite tools.
    /// </summary>
    public interface ISuiteApi : IFeature
    {
        /// <summary>
        /// Gets the Suite version in format: year.month.day.millisecondsOfTheDay.
        /// </summary>
        /// <returns></returns>
        string GetVersion();

        /// <summary>
        /// Gets the supported analyzers information.
        /// </summary>
        /// <returns></returns>
        AnalyzerInformationData[] ListAnalyzers();

        /// <summary>
        /// Gets the available tools information.
        /// </summary>
        /// <returns></returns>
        ToolInformationData[] ListTools();

        /// <summary>
        /// Gets the configuration parameters for a tool.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <returns></returns>
        ToolConfigurationParameterDefinitionData[] GetToolParameters(string[] toolIds);

        /// <summary>
        /// Gets the configuration parameters groupings for a tool.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <returns></returns>
        ToolConfigurationParameterGroupDefinitionData[] GetToolParameterGroups(string[] toolIds);

        /// <summary>
        /// Checks the tool parameter selection.
        /// </summary>
        /// <param name="toolIds"></param>
        /// <param name="toolConfiguration"></param>
        ToolConfigurationValidationResultData CheckParameters(string[] toolIds, object toolConfiguration);

        /// <summary>
        /// Starts the tool execution.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="toolIds"></param>
        /// <param name="name"></param>
        /// <param name="description"></param>
        /// <param name="toolConfiguration"></param>
        /// <param name="toolCollectionId"></param>
        /// <param name="isManuallyStarted"></param>
        /// <param name="taskSchedule"></param>
        /// <returns></returns>
        Guid StartTool(int userId, string[] toolIds, string name, string description,
                       object toolConfiguration, Guid toolCollectionId,
                       bool isManuallyStarted, TaskScheduleData taskSchedule);

        /// <summary>
        /// Schedule a tool run to update the file system scan configured by the user before the scan.
        /// </summary>
        /// <param name="scanId"></param>
        /// <param name="startTime"></param>
        /// <returns></returns>
        Guid ScheduleScanUpdate(int scanId, DateTime startTime);

        /// <summary>
        /// Gets the tool configuration.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        /// <returns></returns>
        PipelineConfigurationData GetToolConfiguration(Guid toolCollectionId);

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
        System.Collections.Generic.Dictionary<Guid, TaskScheduleData[]> GetToolsSchedules(Guid[] toolCollectionIds,
                                                                                          DateTime intervalStartTime, DateTime intervalEndTime,
                                                                                          bool includeCalculated);

        /// <summary>
        /// Start a task come back to SuiteApi to execute analysis and write it in database.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        /// <param name="schedule"></param>
        /// <returns></returns>
        bool SetToolSchedule(Guid toolCollectionId, TaskScheduleData schedule);

        /// <summary>
        /// Cancles the tools.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        void CancelTools(Guid toolCollectionId);

        /// <summary>
        /// Gets the tool status.
        /// </summary>
        /// <param name="toolCollectionId"></param>
        /// <returns></returns>
        TaskPipelineExecutionStatusData GetToolStatus(Guid toolCollectionId);

        /// <summary>
        /// Gets the executed tool status list.
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        TaskPipelineExecutionStatusData[] GetToolStatusList(StorageQueryData query = null);

        /// <summary>
        /// Gets analysis results.
        /// </summary>
        /// <param name="toolCollectionId">The identifier of the tool execution that produced the results.</param>
        /// <param name="analysisResultType">One of <see cref="AnalysisResultTypes" /> used to determine the type of the analysis results and the expected result.</param>
        /// <param name="parameters">The parameters used to get the analysis results that depend of the result type.</param>
        /// <returns>Analysis results object.</returns>
        object GetAnalysisResults(Guid toolCollectionId, string analysisResultType, object[] parameters);

        /// <summary>
        /// Gets the tool parameter values can be provided by a list.
        /// </summary>
        /// <param name="parameterId">The identifier of the parameter to get the values.</param>
        /// <param name="toolConfiguration">The current tool configuration.</param>
        /// <returns>The list of availble tool parameter values.</returns>
        ListItemData[] GetToolParameterListItems(string parameterId, object toolConfiguration);
    }
}
