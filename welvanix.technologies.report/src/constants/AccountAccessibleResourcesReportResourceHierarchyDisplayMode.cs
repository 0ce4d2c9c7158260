namespace welvanix.technologies.report.constants;

/// <summary>
/// Which child resources the account accessible resources report lists (report property
/// "welvanix.report.resource.childrenHierarchy").
/// </summary>
[Flags]
public enum AccountAccessibleResourcesReportResourceHierarchyDisplayMode
{
    None = ReportConfigurationProperties.ResourceChildrenHierarchyNone,
    SelectedHierarchyAclChanged = ReportConfigurationProperties.ResourceChildrenHierarchyChangedAccessRights
}
