/*
 * Names the report type it serves and builds ReportContentData from a report configuration;
 * IReportDataProviderRegistry keeps these providers.
 */
using welvanix.core.framework.data.localization;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.interfaces
{
    public interface IReportDataProvider
    {
        #region Properties (Getter)

        string ReportType { get; }

        #endregion
        #region Methods

        ReportContentData GetContentData(ReportConfigurationData reportConfiguration);

        #endregion
    }
}
