/*
 * Keeps one report data provider per report type. Providers register themselves, and a lookup by
 * type returns the matching provider.
 */
using welvanix.core.framework.services;
using welvanix.technologies.report.interfaces;
using System.Collections.Generic;

namespace welvanix.technologies.report.services
{
  public sealed class ReportDataProviderRegistryService : Service, IReportDataProviderRegistry
  {
    private readonly Dictionary<string, IReportDataProvider> dataProviders = new Dictionary<string, IReportDataProvider>();

    public void RegisterReportDataProvider(IReportDataProvider reportDataProvider)
    {
      // A later provider with the same ReportType replaces the earlier one.
      dataProviders[reportDataProvider.ReportType] = reportDataProvider;
    }

    public IReportDataProvider GetDataProvider(string reportType)
    {
      // An unknown report type gives null rather than an exception.
      return dataProviders.TryGetValue(reportType, out var dataProvider) ? dataProvider : null;
    }
  }
}
