/*
 * Exposes the feature that schedules report generation from a task configuration and returns a
 * Guid.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.interfaces;

public interface IReportController : IFeature
{
    #region Methods

    Guid ScheduleReportGeneration(ReportTaskConfigurationData reportTaskConfiguration);

    #endregion
}
