namespace welvanix.technologies.report.constants;

/// <summary>
/// How the ACLs of child resources are shown (report property "welvanix.report.resource.childrenAcl").
/// </summary>
public static class ResourceAclDisplayType
{
    public const int Diff = ReportConfigurationProperties.ResourceChildrenAccessControlListDifferences;
}
