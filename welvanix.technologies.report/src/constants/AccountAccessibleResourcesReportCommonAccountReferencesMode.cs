namespace welvanix.technologies.report.constants;

/// <summary>
/// Common accounts whose access rights count for every account (report property
/// "welvanix.report.commonAccountReferences").
/// </summary>
[Flags]
public enum AccountAccessibleResourcesReportCommonAccountReferencesMode
{
    None = ReportConfigurationProperties.CommonAccountReferenceNone,
    DomainUsers = ReportConfigurationProperties.CommonAccountReferenceDomainUsers,
    LoggedOnUsers = ReportConfigurationProperties.CommonAccountReferenceEveryone,
    AuthenticatedUsers = ReportConfigurationProperties.CommonAccountReferenceAuthenticatedUsers
}
