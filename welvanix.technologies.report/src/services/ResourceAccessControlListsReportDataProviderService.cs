/*
 * Builds the content of the resource ACL report as a tree of anonymous objects. GetContentData
 * first adds a property that keeps well-known entries, then builds a
 * ResourceReportContentContextData that supplies the resources, accounts, categories, scans and
 * display settings. Each resource becomes a record of its own fields; in Diff mode it also gets
 * its root resource and an ACL difference that calculateAclChanges obtains from the connector
 * registered for the resource's technology. The injected registry and clock are filled in at the
 * activate run level, so GetContentData relies on activation having happened.
 */
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.report.constants;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.services
{
  /// <summary>
  /// Lists each resource's ACL and, when children are shown as differences, the changes against its
  /// root resource.
  /// </summary>
  public sealed class ResourceAccessControlListsReportDataProviderService : ReportDataProviderService
  {
    /// <summary>
    /// Used only by calculateAclChanges, to find the connector for each resource's TechnologyId.
    /// </summary>
    [ InjectedService(RunLevel.Activate) ]
    private ITechnologyConnectorRegistry technologyConnectorRegistry;

    /// <summary>
    /// Read once per report, for the creationTime shown in the top-level information.
    /// </summary>
    [ InjectedService(RunLevel.Activate) ]
    private ICurrentTime currentTime;

    /// <summary>
    /// The base class registers this provider under this key during Initialize.
    /// </summary>
    public override string ReportType => "resourcesAccessControlLists";

    /// <summary>
    /// The property names of the anonymous objects below are the keys of the produced content, so
    /// renaming one changes the content's shape.
    /// </summary>
    public override ReportContentData GetContentData(ReportConfigurationData reportConfiguration)
    {
      // Always show flags (allow, deny, propagate, etc...)
      reportConfiguration.Properties = reportConfiguration.Properties.Add(new technologies.core.data.PropertyData { Name = "welvanix.report.resource.ignoreWellKnown", Values = new[] { bool.FalseString } });

      // Built after the property is added, so the context already sees well-known entries as kept.
      var reportContentContext = new ResourceReportContentContextData(ServiceManager, reportConfiguration);

      // Reads Count on the resources, all-accounts and group-accounts collections, so the context
      // must provide all three as non-null.
      LogInfo($"{reportContentContext.Resources.Count} resources, {reportContentContext.AllAccounts.Count} accounts, {reportContentContext.GroupAccounts.Count} groups");

      // For userName, a missing account gives "null <user unknown>" and an account without a name
      // gives "<user unknown>". ToList runs the projection here, so every Diff-mode connector call
      // happens before this method returns.
      var reportContentData = new ReportContentData
      {
        ContentData = new
        {
          topLevelInformation = new
          {
            reportConfiguration.Title,
            userName = reportContentContext.WelvanixAccount?.AccountInformation.Name ?? ( reportContentContext.WelvanixAccount == null ? @"null <user unknown>" : "<user unknown>" ),
            creationTime = currentTime.GetCurrentUtcTime(),
            scanInformation = new { reportContentContext.ResourceScans, reportContentContext.AccountReadTimes, reportContentContext.ConfiguredResources },
            styletableDeclarations = new { reportContentContext.ChildrenHierarchy, reportContentContext.HierarchyMaxChildrenLevel, reportContentContext.ChildrenAcl, reportContentContext.AclDisplayMode }
          },
          categoryDefinitions = reportContentContext.Categories,
          nameCategoryDefinitions = reportContentContext.NameCategories,
          allAccounts = reportContentContext.AllAccounts,
          groupAccounts = reportContentContext.GroupAccounts,
          resources = reportContentContext.Resources
            .Select
            (
              resource =>
              {
                // In Diff mode every resource is compared with its root; in other modes
                // rootResource and acl stay null.
                var rootResource = reportContentContext.ChildrenAcl == ResourceAclDisplayType.Diff ?
                  reportContentContext.Resources.GetRootResource(resource) :
                  null;

                // Acl is the resource's full list, while acl holds only the differences against
                // rootResource.
                return new
                {
                  resource.TechnologyId,
                  resource.ObjectType,
                  resource.Name,
                  resource.Description,
                  resource.Uri,
                  resource.Acl,
                  rootResource,
                  acl = rootResource != null ? calculateAclChanges(rootResource, resource, reportContentContext.NameCategories) : null,
                  resource.AclFlags,
                  resource.ChildrenAclFlags,
                  resource.Warnings,
                  resource.Errors
                };
              }
            )
            .ToList(),
          isTruncated = reportContentContext.IsTruncated,
          maxResourceCount = reportContentContext.MaxResourceCount
        }
      };

      return reportContentData;
    }

    /// <summary>
    /// Returns null when the resource has no ACEs or no connector is registered for its technology,
    /// so the report shows no differences for it.
    /// </summary>
    private AccessControlListDifferencesData calculateAclChanges(ResourceData rootResource, ResourceData resource, System.Collections.Generic.Dictionary<string, AccessRightCategoryData> categories)
    {
      // A null resource, Acl or Aces array returns null, but an empty Aces array still goes on to
      // the comparison.
      if (resource?.Acl?.Aces == null)
      {
        return null;
      }

      // The registry is asked again for each resource, even when resources share a technology.
      var technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(resource.TechnologyId);

      if (technologyConnector == null)
      {
        return null;
      }

      // The false flag and empty account list are passed unchanged; the comparison uses the root's
      // object type and ACL against the resource's own.
      return technologyConnector.AclConnector.CalculateAclDifferences
      (
        rootResource.ObjectType,
        rootResource.Acl,
        resource.ObjectType,
        resource.Acl,
        false,
        System.Array.Empty<AccountReferenceData>(),
        technologyConnector.AccessRightConnector,
        categories
      );
    }
  }
}
