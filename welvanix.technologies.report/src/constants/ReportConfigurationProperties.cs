/*
 * Holds the property keys that a report configuration can carry and the values each key accepts.
 * The keys are string constants and the integer constants are their values. The children-hierarchy
 * and children-ACL options each take one value from a fixed choice. The ACL display mode and the
 * common-account references are bit flags that are meant to be combined with OR.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.report.constants;

[PocoClass]
public static class ReportConfigurationProperties
{
    public const string MaxResultCount = "welvanix.report.maxResultCount";

    public const string ResourceIgnoreWellKnown = "welvanix.report.resource.ignoreWellKnown";

    public const string ResourceChildrenHierarchy = "welvanix.report.resource.childrenHierarchy";

    /// <summary>
    /// Values for the children-hierarchy key: None adds no child resources, All adds the children
    /// of each configured resource, and ChangedAccessRights adds only children that match an ACL
    /// flag condition in the resource query.
    /// </summary>
    public const int ResourceChildrenHierarchyNone = 0;

    public const int ResourceChildrenHierarchyAll = 1;

    public const int ResourceChildrenHierarchyChangedAccessRights = 2;

    public const string ResourceChildrenAccessControlList = "welvanix.report.resource.childrenAcl";

    public const int ResourceChildrenAccessControlListComplete = 0;

    public const int ResourceChildrenAccessControlListDifferences = 1;

    public const string ResourceHierarchyMaxChildrenLevel = "welvanix.report.resource.acl.hierarchyMaxChildrenLevel";

    /// <summary>
    /// The resource context also falls back to Int32.MaxValue when this key is missing or cannot be
    /// parsed, so in both cases no level limit applies.
    /// </summary>
    public const int ResourceHierarchyMaxChildrenLevelUnlimited = Int32.MaxValue;

    public const string AccessControlListDisplayMode = "welvanix.report.acl.displayMode";

    /// <summary>
    /// Each display-mode flag has its own bit, so a mode is a sum of flags: Anomalies | Owner is 1
    /// + 4 = 5.
    /// </summary>
    public const int AccessControlListDisplayModeAnomalies = 1 << 0;

    public const int AccessControlListDisplayModeChildrenAnomalies = 1 << 1;

    public const int AccessControlListDisplayModeOwner = 1 << 2;

    public const int AccessControlListDisplayModeAccessRightStatistics = 1 << 3;

    public const int AccessControlListDisplayModeSize = 1 << 4;

    public const int AccessControlListDisplayModeAccessRightDetails = 1 << 5;

    public const int AccessControlListDisplayModeAccessRightPropagation = 1 << 6;

    public const int AccessControlListDisplayModeShowAceAccount = 1 << 7;

    public const string CommonAccountReferences = "welvanix.report.commonAccountReferences";

    /// <summary>
    /// None is zero and cannot be tested as a bit, so check the other flags one at a time.
    /// </summary>
    public const int CommonAccountReferenceNone = 0;

    public const int CommonAccountReferenceDomainUsers = 1 << 0;

    public const int CommonAccountReferenceEveryone = 1 << 1;

    public const int CommonAccountReferenceAuthenticatedUsers = 1 << 2;

    public const string AccountShowGroupMembers = "welvanix.report.account.showGroupMembers";
}
