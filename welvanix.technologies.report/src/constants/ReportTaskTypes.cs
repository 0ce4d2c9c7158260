/*
 * Identifies the task types for creating and publishing reports.
 */
namespace welvanix.technologies.report.constants;

public static class ReportTaskTypes
{
    public const string ReportCreationTaskTypeId = "welvanix.tasks.report.creation";

    public const string ReportPublicationTaskTypeId = "welvanix.tasks.report.publication";
}
