/*
 * Names the kinds of report that a configuration can request. ReportConfigurationData.ReportType
 * and IReportDataProvider.ReportType both hold one of these strings, and the provider registry
 * looks providers up by the same string.
 */
using welvanix.core.framework.attributes;

namespace welvanix.technologies.report.constants;

[PocoClass]
public static class ReportTypes
{
    #region Constants

    public const string ResourcesAccountsAccessRights = "resourcesAccountsAccessRights";

    public const string ResourcesAccessControlLists = "resourcesAccessControlLists";

    public const string ObjectsModifyActions = "objectsModifyActions";

    public const string ModificationActions = "modificationActions";

    public const string AccountAccessibleResources = "accountAccessibleResources";

    public const string CompareResources = "compareResources";

    public const string OverviewStatistics = "overviewStatistics";

    #endregion
}
