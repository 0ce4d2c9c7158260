/*
 * Provides endpoints under api/v1/reports to create, schedule, list, delete and inspect reports.
 * CreateReport runs synchronously: it registers a one-shot notification handler keyed by a fresh
 * id, saves a report-creation task whose FinishedNotifyMessage carries that id, and blocks on an
 * AutoResetEvent until the handler stores the task result and signals. ScheduleReport hands the
 * configuration to IReportController and returns its answer without waiting. GetReportInformation
 * queries storage by ReportId and reads the match from a queue receiver stream named by a new id,
 * while the other read endpoints call a storage or pipeline service directly. Each method logs
 * caught exceptions through ILogger and returns InternalServerError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Description;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services.communication.stream;
using welvanix.suite.webApi.attributes;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;

namespace welvanix.suite.webApi.controllers.v1
{
    [RoutePrefix("api/v1")]
    public sealed class ReportController : BaseApiController
    {
        [Route("reports")]
        [ResponseType(typeof(Guid))]
        [UserToken(true)]
        [UserRoles("/reports/generation")]
        [HttpPut]
        public IHttpActionResult CreateReport([FromUri] Guid sessionId, [FromBody] ReportTaskConfigurationData reportTaskConfiguration)
        {
            try
            {
                var reportTaskStorage = serviceManager.GetFeature<welvanix.core.framework.interfaces.tasks.ITaskConfigurationStorage>(true);
                var languageStrings = serviceManager.GetFeature<ILanguageStrings>(true);

                // The new Guid string links this request's handler to the one task saved below,
                // because the same string is written into FinishedNotifyMessage.
                var notificationId = Guid.NewGuid().ToString();
                var notification = serviceManager.GetFeature<INotification>(true);
                // The event starts unset, so WaitOne further down blocks until the handler calls
                // Set.
                using (var waitForFinishedReport = new AutoResetEvent(initialState: false))
                {
                    ReportTaskResultData result = null;
                    // The token is declared before registration so the handler lambda can capture
                    // the variable and read the id that RegisterNotifyHandler returns.
                    long? token = default(long?);
                    token = notification.RegisterNotifyHandler<TaskConfigurationData>(notificationId, tc =>
                    {
                        // The handler unregisters itself first, so it runs for this notification
                        // id only once.
                        notification.UnregisterNotifyHandler(token!.Value);

                        // The task's previous result is cast to ReportTaskResultData and stored in
                        // the captured local; it is read only after WaitOne returns, which follows
                        // the Set call.
                        result = (ReportTaskResultData)tc.PreviousResult!.Value;
                        waitForFinishedReport.Set();
                    });

                    reportTaskStorage.SaveNewTasks(
                    [
                        new TaskConfigurationData
                        {
                            // Priority becomes 1200 when ScheduleFrequency is above 0 and 200
                            // otherwise, including a null configuration (frequency 3 gives 1200, 0
                            // gives 200); ScheduledTime falls back to the current UTC time when
                            // the configuration or its start time resolves to null.
                            FinishedNotifyMessage = notificationId,
                            Priority = (reportTaskConfiguration?.TaskSchedule.ScheduleFrequency ?? 0) > 0 ? (short)1200 : (short)200,
                            ScheduledTime = reportTaskConfiguration?.TaskSchedule.StartUtcTime ?? serviceManager.GetFeature<ICurrentTime>(true).GetCurrentUtcTime(),
                            SiteId = 0,
                            TaskTypeId = "welvanix.tasks.report.creation",
                            Parameter = reportTaskConfiguration
                        }
                    ]);

                    // WaitOne has no timeout, so the request thread stays blocked until the
                    // finished notification arrives for this id.
                    waitForFinishedReport.WaitOne();
                    // A non-null ErrorMessage is treated as a language-string key, resolved for
                    // the current culture and wrapped in an Exception for the 500 response.
                    if (result.ErrorMessage! != null)
                    {
                        return InternalServerError(new Exception(languageStrings.GetLanguageString(result.ErrorMessage!, CultureInfo.CurrentCulture)));
                    }
                    // On success only the new report's id is returned, not the report content.
                    return Ok(result.ReportId);
                }
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while creating report generation: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports")]
        [ResponseType(typeof(Guid))]
        [UserToken(true)]
        [UserRoles("/reports/generation")]
        [HttpPost]
        public IHttpActionResult ScheduleReport([FromUri] Guid sessionId, [FromBody] ReportTaskConfigurationData reportTaskConfiguration)
        {
            try
            {
                var reportController = serviceManager.GetFeature<IReportController>(true);
                // Scheduling returns whatever the report controller produces, without waiting for
                // generation.
                var result = reportController.ScheduleReportGeneration(reportTaskConfiguration);
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while scheduling report generation: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports")]
        [ResponseType(typeof(ReportInformationData[]))]
        [UserToken(false)]
        [UserRoles("/reports/query/all")]
        [HttpGet]
        public IHttpActionResult GetAllReports([FromUri] Guid sessionId)
        {
            try
            {
                var storage = serviceManager.GetFeature<IReportStorage>(true);
                var result = storage.GetAllReportInformationData();
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting all reports: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports/{reportId}")]
        [ResponseType(typeof(bool))]
        [UserToken(true)]
        [UserRoles("/reports/delete")]
        [HttpDelete]
        public IHttpActionResult DeleteReport([FromUri] Guid sessionId, [FromUri] Guid reportId)
        {
            try
            {
                var storage = serviceManager.GetFeature<IReportStorage>(true);
                storage.DeleteReport(reportId);
                // True is returned once DeleteReport returns; a failure in storage becomes a 500
                // instead of false.
                return Ok(true);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while deleting report: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports/{reportId}/status")]
        [ResponseType(typeof(TaskPipelineExecutionStatusData))]
        [UserToken(false)]
        [UserRoles("/reports/query/own")]
        [HttpGet]
        public IHttpActionResult GetReportStatus([FromUri] Guid sessionId, [FromUri] Guid reportId)
        {
            try
            {
                var pipeline = serviceManager.GetFeature<welvanix.core.framework.interfaces.tasks.ITaskPipelineStorage>(true);
                // The report id is used directly as the task pipeline id whose execution status is
                // read.
                var status = pipeline.GetTaskPipelineExecutionStatus(reportId);
                return Ok(status);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting report generation status: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports/{reportId}/information")]
        [ResponseType(typeof(ReportInformationData))]
        [UserToken(true)]
        [UserRoles("/reports/query/own")]
        [HttpGet]
        public IHttpActionResult GetReportInformation([FromUri] Guid sessionId, [FromUri] Guid reportId)
        {
            try
            {
                var telemetryStorage = serviceManager.GetFeature<IReportStorage>(true);
                // The fresh id names a dedicated queue, so the storage's answer for this query
                // goes to this receiver alone.
                var receiverId = Guid.NewGuid();
                using (var receiver = new QueueReceiverStream<ReportInformationData>(serviceManager, receiverId.ToString(), 120))
                {
                    // The query filters ReportId for equality with the id's string form; when it
                    // returns false the receiver is disposed and NotFound is returned.
                    if (telemetryStorage.QueryReportInformation(new StorageQueryData
                    {
                        Query = new QueryData
                        {
                            Name = "ReportId",
                            Operation = QueryData.ValueEqualOperation,
                            Value = reportId.ToString()
                        }
                    }, receiverId))
                    {
                        // Only one item is read from the stream, since a single report is expected
                        // for the id.
                        receiver.Read(out ReportInformationData item);
                        return Ok(item);
                    }
                }
                return NotFound();
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting report information: {ex}");
                return InternalServerError(ex);
            }
        }

        [Route("reports/{reportId}/files")]
        [ResponseType(typeof(Dictionary<string, byte[]>))]
        [UserToken(true)]
        [UserRoles("/reports/query/files")]
        [HttpGet]
        public IHttpActionResult GetReportFiles([FromUri] Guid sessionId, [FromUri] Guid reportId)
        {
            try
            {
                var storage = serviceManager.GetFeature<IReportStorage>(true);
                // The files come back as a dictionary from name to byte content, as ResponseType
                // documents.
                var result = storage.ReadReportFiles(reportId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                serviceManager?.GetFeature<welvanix.core.framework.interfaces.logging.ILogger>(true)?.Error(GetType().Name, $"Error while getting report files: {ex}");
                return InternalServerError(ex);
            }
        }
    }
}
