namespace welvanix.technologies.report.constants;

/// <summary>
/// Texts of the report task pipeline, handed on as constant language strings.
/// </summary>
public static class LanguageString
{
    public const string taskpipeline_item_report_name = "Report generation";

    public const string taskpipeline_item_report_description = "Generates the report document.";
}
