/*
 * Builds report content showing which access-right categories each account holds on each scanned
 * resource. For every resource with a matching scan and a non-empty ACL, the entries that are not
 * ignored are resolved to accounts through the account cache as of that scan's start time. Each
 * account gets a row of flags, one per category. Categories that no entry used are then removed
 * from the category list and from every row at the same positions, so the columns stay aligned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.report.data;
using welvanix.technologies.report.extensions;

namespace welvanix.technologies.report.services
{
  public sealed class ResourceAccountAccessRightsReportDataProviderService : ReportDataProviderService
  {
    /// <summary>
    /// One resource in an account's row. CategoryAccesses holds one flag per category, in the order
    /// of categoryIds.
    /// </summary>
    private sealed class ResourceEntryData
    {
      public ResourceData Resource { get; set; }
      public List<bool> CategoryAccesses { get; } = new List<bool>();
    }

    private sealed class AccountEntryData
    {
      public AccountData Account { get; set; }
      public List<ResourceEntryData> Resources { get; } = new List<ResourceEntryData>();
    }

    /// <summary>
    /// The same comparer is used by the reference dictionary and by Distinct, so equal references
    /// collapse to one key.
    /// </summary>
    private readonly AccountReferenceEqualityComparer accountReferenceComparer = new AccountReferenceEqualityComparer();

    [ InjectedService(RunLevel.Activate) ]
    private ICurrentTime currentTime;

    [ InjectedService(RunLevel.Activate) ]
    private IAccountCache accountCache;

    public override string ReportType => "resourcesAccountsAccessRights";

    public override ReportContentData GetContentData(ReportConfigurationData reportConfiguration)
    {
      var reportContentContext = new ResourceReportContentContextData(ServiceManager, reportConfiguration);

      var unusedCategoryFlags = new Dictionary<int, bool>();
      var categoryIds = new List<AccessRightCategoryData>(reportContentContext.Categories);
      // ToDictionary throws on a duplicate category Id. Its Count sets the length of each new flag
      // row.
      var categories = categoryIds.ToDictionary(c => c.Id, c => c);
      var accountsByReference = new Dictionary<AccountReferenceData, AccountData>(accountReferenceComparer);
      var accountEntries = new Dictionary<int, AccountEntryData>();
      var categoryIndexes = new Dictionary<int, int>();
      reportConfiguration.GetParameterValue("welvanix.report.resource.ignoreWellKnown", true);

      // Each category is given its position in the list, and its flag starts false. The flag
      // becomes true once any non-ignored entry uses that category.
      for (var i = 0; i < categoryIds.Count; i++)
      {
        categoryIndexes[categoryIds[i].Id] = i;
        unusedCategoryFlags[i] = false;
      }

      foreach (var resource in reportContentContext.Resources)
      {
        var resourceScan = reportContentContext.ResourceScans.FirstOrDefault(si => si.ScanId == resource.ScanId);

        // A resource with no scan for its ScanId, or with a null or empty ACL, adds nothing to the
        // report.
        if (resourceScan == null || (resource.Acl?.Aces?.Length ?? 0) == 0)
        {
          continue;
        }

        foreach (var ace in resource.Acl.Aces)
        {
          if (!reportContentContext.IgnoreAce(ace) && categoryIndexes.TryGetValue(ace.AccessRightCategoryId, out var categoryIndex))
          {
            unusedCategoryFlags[categoryIndex] = true;
          }
        }

        // Only distinct references from non-ignored entries are looked up, as of the time of the
        // scan that produced the resource.
        var resolvedAccounts = accountCache.GetAccountsByReference(
          resourceScan.StartTime,
          resource.Acl.Aces
            .Where(ace => !reportContentContext.IgnoreAce(ace))
            .Select(ace => ace.AccountReference)
            .Distinct(accountReferenceComparer)
            .ToArray(),
          false
        );

        foreach (var account in resolvedAccounts)
        {
          foreach (var accountReference in account.AccountReferences)
          {
            // Every reference of a resolved account points to that account. These mappings
            // accumulate across resources and let the loop below tell which entries belong to
            // which account.
            accountsByReference[accountReference] = account;
          }

          if (!accountEntries.TryGetValue(account.Id, out var accountEntry))
          {
            accountEntry = new AccountEntryData { Account = account };

            accountEntries.Add(account.Id, accountEntry);
          }

          // Resources are handled one at a time, so checking only the last entry is enough. If the
          // same account comes back twice for one resource, both share one entry.
          var resourceEntry = accountEntry.Resources.Count == 0
            ? null
            : accountEntry.Resources.Last();

          if (resourceEntry == null ||
              resourceEntry.Resource.ScanId != resource.ScanId ||
              resourceEntry.Resource.ResourceId != resource.ResourceId)
          {
            resourceEntry = new ResourceEntryData { Resource = resource };

            resourceEntry.CategoryAccesses.AddRange(new bool[categories.Count]);

            accountEntry.Resources.Add(resourceEntry);
          }

          // An entry counts for this account only when its reference maps to an account with the
          // same Id and its category is known. For example, an entry whose category has index 2
          // sets flag 2.
          foreach (var ace in resource.Acl.Aces)
          {
            if (!reportContentContext.IgnoreAce(ace) &&
                accountsByReference.TryGetValue(ace.AccountReference, out var ownerAccount) &&
                ownerAccount.Id == account.Id &&
                categoryIndexes.TryGetValue(ace.AccessRightCategoryId, out var categoryIndex))
            {
              resourceEntry.CategoryAccesses[categoryIndex] = true;
            }
          }
        }
      }

      // Example: with four categories whose flags are false at indexes 1 and 3, this yields [1,
      // 3]. Removing from the end then drops 3 and then 1, which keeps the original categories 0
      // and 2.
      var unusedCategoryIndexes = unusedCategoryFlags
        .Where(kvp => !kvp.Value)
        .Select(kvp => kvp.Key)
        .ToArray();

      // Sort indexes ascending (relied upon later)
      System.Array.Sort(unusedCategoryIndexes);

      // Remove high to low indexes to avoid re-indexing
      for (var i = unusedCategoryIndexes.Length - 1; i >= 0; i--)
      {
        categoryIds.RemoveAt(unusedCategoryIndexes[i]);
      }

      // Remove unused categories from resource ACL entry
      Parallel.ForEach(
        accountEntries.Values,
        accountEntry => Parallel.ForEach
        (
          accountEntry.Resources,
          resourceEntry =>
          {
            // Each row is shrunk by the same indexes in the same order, so its flags keep matching
            // categoryIds. Each row's list is changed by only one thread.
            for (var i = unusedCategoryIndexes.Length - 1; i >= 0; i--)
            {
              resourceEntry.CategoryAccesses.RemoveAt(unusedCategoryIndexes[i]);
            }
          }
        )
      );

      LogInfo($"{reportContentContext.Resources.Count} resources (truncated = {reportContentContext.IsTruncated}), {reportContentContext.AllAccounts.Count} accounts, {reportContentContext.GroupAccounts.Count} groups");

      // If no account is known, the user name reads "null <user unknown>". If the account exists
      // but its name is null, it reads "<user unknown>".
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
          categoryDefinitions = categoryIds.ToArray(),
          allAccounts = reportContentContext.AllAccounts,
          groupAccounts = reportContentContext.GroupAccounts,
          resourceAccountEntries = accountEntries.Values.ToArray(),
          isTruncated = reportContentContext.IsTruncated,
          maxResourceCount = reportContentContext.MaxResourceCount
        }
      };

      return reportContentData;
    }
  }
}
