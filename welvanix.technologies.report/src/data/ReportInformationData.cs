/*
 * Records a created report: its id, the configuration it was built from and its creation time.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.report.data
{
    [PocoClass]
    public sealed class ReportInformationData
    {
        #region Properties (Getter/Setter)

        public Guid Id { get; set; }

        public ReportConfigurationData Configuration { get; set; }

        public DateTime CreationTime { get; set; }

        #endregion
    }
}
