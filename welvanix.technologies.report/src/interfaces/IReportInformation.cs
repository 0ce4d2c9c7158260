/*
 * Lists the report configurations that can be offered for a given report type, such as formats and
 * cultures.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.interfaces
{
    public interface IReportInformation : IFeature
    {
        #region Methods

        AvailableReportConfigurationData[] GetAvailableReportConfigurations(string reportType);

        #endregion
    }
}
