/*
 * Pairs a report's information with its rendered files, stored as byte arrays keyed by string.
 */
namespace welvanix.technologies.report.data;

public sealed class ReportData
{
    #region Properties (Getter/Setter)

    public ReportInformationData Information { get; set; }

    public Dictionary<string, byte[]> Files { get; set; }

    #endregion
}
