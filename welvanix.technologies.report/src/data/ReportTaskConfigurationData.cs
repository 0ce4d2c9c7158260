/*
 * Configures a scheduled report task. It holds the task id and pipeline id required by the task
 * interfaces, the schedule series, and the report configuration that is used each time the task
 * runs.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.interfaces.tasks;

namespace welvanix.technologies.report.data
{
    [PocoClass]
    public sealed class ReportTaskConfigurationData : ITaskScheduleSeries
    {
        #region Implemented Interfaces
        #region ITaskConfiguration

        /// <summary>
        /// Defaults to generateReport unless the caller sets another task id.
        /// </summary>
        public string TaskId { get; set; } = "generateReport";

        public Guid PipelineId { get; set; }

        #endregion
        #region ITaskScheduleSeries
        
        public TaskScheduleData TaskSchedule { get; set; }
        
        #endregion
        #endregion
        #region Properties (Getter/Setter)

        public ReportConfigurationData ReportConfiguration { get; set; }

        #endregion
    }
}
