/*
 * Turns a report configuration and its content object into files keyed by string, and passes
 * localized status messages to the setStatus callback.
 */
using welvanix.core.framework.data.localization;
using welvanix.core.framework.interfaces.services;

namespace welvanix.technologies.report.interfaces;

public interface IReportRenderer : IFeature
{
    Dictionary<string, byte[]> RenderReport(data.ReportConfigurationData reportConfiguration, object data, Action<LanguageStringData> setStatus);
}
