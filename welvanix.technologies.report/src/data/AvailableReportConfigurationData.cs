/*
 * Describes one combination of report type, format, PDF conversion and culture that can be
 * offered, as returned by IReportInformation.GetAvailableReportConfigurations.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.report.data;

[PocoClass]
public class AvailableReportConfigurationData
{
    #region Properties (Getter/Setter)

    public string ReportType { get; set; }

    public string ReportFormat { get; set; }

    public bool ConvertToPdf { get; set; }

    public string CultureName { get; set; }

    #endregion
}
