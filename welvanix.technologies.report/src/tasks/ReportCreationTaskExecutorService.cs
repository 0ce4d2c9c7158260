/*
 * Runs a report-creation task. It obtains content data from the provider registered for the report
 * type, or from a generic default when none applies. It renders the content to named files, stores
 * the report, and writes its id into the task result. When a pipeline id is given, each stage
 * reports a status message and a final execution state to the pipeline storage. Content errors end
 * the task as succeeded with an error message, while exceptions mark it as failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services.expressions;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;
using Newtonsoft.Json;

namespace welvanix.technologies.report.tasks;

public sealed class ReportCreationTaskExecutorService : TaskExecutorService<ReportTaskConfigurationData, ReportTaskResultData>
{
    #region properties

    /// <summary>
    /// Task type identifier under which this executor is registered.
    /// </summary>
    public override string TaskTypeId => "welvanix.tasks.report.creation";

    #endregion

    #region methods

    /// <summary>
    /// The three reset events are accepted but not consulted, so a started report runs to
    /// completion.
    /// </summary>
    protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ReportTaskConfigurationData parameter, ReportTaskResultData previousValue, TaskResultData result, ReportTaskResultData resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
    {
        // Pipeline storage is fetched only for a non-empty PipelineId; with none, every status
        // update below is skipped through the null-conditional calls.
        var taskPipelineStorage = parameter.PipelineId.Equals(Guid.Empty)
            ? null
            : ServiceManager.GetFeature<ITaskPipelineStorage>(true, false);

        try
        {
            // Defaults the task id used in status messages when the caller supplied none.
            parameter.TaskId ??= "generateReport";
            // report started
            taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_ReportStarted".ToLanguageString());

            // generate report data
            LogInfo("Generating report data ...");
            LogDebug($"{nameof(parameter.ReportConfiguration)} = {JsonConvert.SerializeObject(parameter.ReportConfiguration)}");
            // Falls back to the default content both when no provider is registered for the type
            // and when a provider returns null.
            var contentData = reportDataProviderRegistry.GetDataProvider(parameter.ReportConfiguration.ReportType)
                ?.GetContentData(parameter.ReportConfiguration)
                ?? createDefaultContent(parameter.ReportConfiguration);
            LogInfo("Report data generated!");
            // Only content without an error message is rendered; otherwise the else branch records
            // the error.
            if (contentData is { ErrorMessage: null })
            {
                // render report
                // report render started
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_RenderReportStarted".ToLanguageString());
                // The callback forwards each renderer status message to the pipeline and logs it
                // in the current culture.
                Dictionary<string, byte[]> reportFiles = reportRenderer.RenderReport(parameter.ReportConfiguration, contentData.ContentData, new Action<LanguageStringData>(statusMessage =>
                {
                    taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, statusMessage);
                    LogDebug("STATUS: " + languageStrings.GetLanguageString(statusMessage, CultureInfo.CurrentCulture));
                }));

                // A pipeline run reuses its PipelineId as the report id, which ties the stored
                // report to the pipeline; otherwise a fresh Guid is generated.
                var report = new ReportData
                {
                    Information = new ReportInformationData
                    {
                        Id = parameter.PipelineId.Equals(Guid.Empty) ? Guid.NewGuid() : parameter.PipelineId,
                        Configuration = parameter.ReportConfiguration,
                        CreationTime = currentTime.GetCurrentUtcTime()
                    },
                    Files = reportFiles
                };
                // store report data
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_StoringReport".ToLanguageString());
                // The report is written before ResultValue.ReportId is set, so an exception here
                // leaves the id at Guid.Empty in the catch block.
                reportStorage.WriteReport(report);
                // set result value
                resultValue.ReportId = report.Information.Id;
                // report created
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_ReportCreated".ToLanguageString());
                taskPipelineStorage?.SetResultExecutionState(parameter.PipelineId, ResultExecutionStates.Succeeded);
            }
            else
            {
                // The task itself still ends as Succeeded here; only the pipeline state signals
                // SucceededWithErrors.
                resultValue.ReportId = Guid.Empty;
                resultValue.ErrorMessage = contentData?.ErrorMessage ?? "SID_Report_Error_UnknownReportType".ToLanguageString();
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, resultValue.ErrorMessage);
                taskPipelineStorage?.SetResultExecutionState(parameter.PipelineId, ResultExecutionStates.SucceededWithErrors);
            }

            // report job ended
            result.TaskState = TaskStates.Succeeded;
        }
        catch (Exception e)
        {
            // Every exception ends up here, including those from providers, rendering and storage.
            LogError(e.ToString());

            resultValue.ReportId = Guid.Empty;
            // For an out-of-memory error, a fixed localized message is used instead of the
            // exception text.
            if (e is OutOfMemoryException)
            {
                resultValue.ErrorMessage = "SID_OutOfMemoryException".ToLanguageString();
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_ReportFailed@1".ToLanguageString("SID_OutOfMemoryException".ToLanguageString()));
            }
            else
            {
                resultValue.ErrorMessage = e.Message.ToLanguageString();
                taskPipelineStorage?.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.TaskId, "SID_Report_Message_ReportFailed@1".ToLanguageString(e.Message));
            }

            taskPipelineStorage?.SetResultExecutionState(parameter.PipelineId, ResultExecutionStates.SucceededWithFatalErrors);
            // The task fails only through this path; the content-error path above still counts as
            // success.
            result.TaskState = TaskStates.Failed;
        }
    }

    /// <summary>
    /// Builds generic content from the author, the title, the current time and the configuration
    /// properties, for report types without a provider.
    /// </summary>
    private ReportContentData createDefaultContent(ReportConfigurationData reportConfiguration)
    {
        var account = userManagementStorage.GetAccount(reportConfiguration.AuthorUserId);
        var dynamicDataObject = new DynamicExpressionObject();
        foreach (var propertyData in reportConfiguration.Properties)
        {
            // A property with one value is stored as that value, and any other count becomes a
            // list. For example, ["a"] gives "a" and ["a","b"] gives a two-item list; zero values
            // give an empty list.
            dynamicDataObject.SetMember(propertyData.Name, propertyData.Values.Length == 1 ? propertyData.Values[0] : new List<object>(propertyData.Values));
        }

        var contentData = new ReportContentData
        {
            ContentData = new
            {
                report = new
                {
                    title = reportConfiguration.Title,
                    author = account != null ? account.AccountInformation.Name ?? "<user unknown>" : "null <user unknown>",
                    creationTime = currentTime.GetCurrentUtcTime()
                },
                properties = dynamicDataObject
            }
        };
        return contentData;
    }

    #endregion

    #region injected services

    /// <summary>
    /// These fields are injected at the Activate run level and must be set before ExecuteTask runs.
    /// </summary>
    [InjectedService(RunLevel.Activate)] private IUserManagementStorage userManagementStorage;
    [InjectedService(RunLevel.Activate)] private IReportDataProviderRegistry reportDataProviderRegistry;
    [InjectedService(RunLevel.Activate)] private IReportRenderer reportRenderer;
    [InjectedService(RunLevel.Activate)] private IReportStorage reportStorage;
    [InjectedService(RunLevel.Activate)] private ICurrentTime currentTime;
    [InjectedService(RunLevel.Activate)] private ILanguageStrings languageStrings;

    #endregion
}
