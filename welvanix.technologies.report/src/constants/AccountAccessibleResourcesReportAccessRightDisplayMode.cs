namespace welvanix.technologies.report.constants;

/// <summary>
/// How the access rights of an account are shown in the account accessible resources report.
/// </summary>
public enum AccountAccessibleResourcesReportAccessRightDisplayMode
{
    Bitarray = 0
}
