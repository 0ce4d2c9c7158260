/*
 * Carries a report task's outcome: the id of the report and a localized error message.
 */
using welvanix.core.framework.data.localization;

namespace welvanix.technologies.report.data
{
    public sealed class ReportTaskResultData
    {
        #region Properties (Getter/Setter)

        public Guid ReportId { get; set; }

        public LanguageStringData ErrorMessage { get; set; }

        #endregion
    }
}
