/*
 * Holds a data provider's result: either the content object to render or an error message.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.report.data
{
    public sealed class ReportContentData
    {
        #region Properties (Getter/Setter)

        public LanguageStringData? ErrorMessage { get; set; }

        public object? ContentData { get; set; }

        #endregion
    }
}
