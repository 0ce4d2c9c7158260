/*
 * Keeps the report data providers registered at run time and looks one up by report type,
 * returning null when there is none.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.technologies.report.interfaces
{
    public interface IReportDataProviderRegistry : IFeature
    {
        #region Methods

        void RegisterReportDataProvider(IReportDataProvider reportDataProvider);

        IReportDataProvider? GetDataProvider(string reportType);

        #endregion
    }
}
