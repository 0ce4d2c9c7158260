/*
 * Lists the output formats a report can be produced in.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.report.constants;

[PocoClass]
public static class ReportFormats
{
    #region Constants

    /// <summary>
    /// Each value is the lowercase file extension of its format without a leading dot, such as xlsx
    /// for Excel.
    /// </summary>
    public const string Csv = "csv";

    public const string Excel = "xlsx";

    public const string Html = "html";

    public const string PowerPoint = "pptx";

    public const string Text = "txt";

    public const string Word = "docx";

    public const string Xml = "xml";
    
    #endregion
}
