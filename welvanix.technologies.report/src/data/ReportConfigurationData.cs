/*
 * Carries everything needed to build one report: its type and output format, whether to convert to
 * PDF, the author, title, culture and time zone, the resources and accounts to report on, and
 * free-form properties whose keys are the ReportConfigurationProperties constants.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.security;
using welvanix.technologies.core.data;

namespace welvanix.technologies.report.data
{
    [PocoClass]
    public sealed class ReportConfigurationData
    {
        #region Properties (Getter/Setter)

        public string ReportType { get; set; }

        public string ReportFormat { get; set; }

        public bool ConvertToPdf { get; set; }

        public int AuthorUserId { get; set; }

        public string MainResultFileName { get; set; }

        public string Title { get; set; }

        public string CultureName { get; set; }

        public string TimeZoneId { get; set; }

        public int TimeZoneOffsetMinutes { get; set; }

        public ResourceReferenceData[] ResourceReferences { get; set; }

        public AccountReferenceData[] AccountReferences { get; set; }

        public PropertyData[] Properties { get; set; }

        #endregion
    }
}
