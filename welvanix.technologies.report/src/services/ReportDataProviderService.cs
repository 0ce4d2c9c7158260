/*
 * Base class for report data providers. During Initialize each subclass adds itself to the
 * registry under its ReportType, so its GetContentData can later be found by type.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services;
using welvanix.technologies.report.data;
using welvanix.technologies.report.interfaces;

namespace welvanix.technologies.report.services
{
  public abstract class ReportDataProviderService : welvanix.core.framework.services.Service, IReportDataProvider
  {
    [ InjectedService(RunLevel.Initialize) ]
    private IReportDataProviderRegistry reportDataProviderRegistry;

    public abstract string ReportType { get; }

    protected override void Initialize()
    {
      // base.Initialize runs first and registration follows, so ReportType must already return its
      // value at this stage.
      base.Initialize();

      reportDataProviderRegistry.RegisterReportDataProvider(this);
    }

    public abstract ReportContentData GetContentData( ReportConfigurationData reportConfiguration );
  }
}
