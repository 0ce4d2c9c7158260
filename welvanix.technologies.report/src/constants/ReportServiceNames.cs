/*
 * Names the three report services, storage, information and controller, by their registered string
 * identifiers.
 */
namespace welvanix.technologies.report.constants;

public static class ReportServiceNames
{
    public const string ReportStorageServiceName = "welvanix.storages.reports";
    
    public const string ReportInformationServiceName = "welvanix.reports.information";
    
    public const string ReportControllerServiceName = "welvanix.reports.controller";
}
