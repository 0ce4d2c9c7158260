/*
 * Builds the data for a report that lists, per selected account, the resources that account can
 * reach. It reads limits and display options from application configuration and report parameters,
 * resolves the selected accounts, and loads the chosen root resources once per scan. It then runs
 * one capped query per account and counts the returned resources and their ACEs. Everything,
 * including the options used, is packed into one anonymous object, so the rendering step sees the
 * same values that shaped the queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.report.constants;
using welvanix.technologies.report.data;
using welvanix.technologies.report.extensions;
using welvanix.technologies.report.interfaces;

namespace welvanix.technologies.report.services;

public sealed class AccountAccessibleResourcesReportDataProviderService : ReportDataProviderService
{
    #region properties

    /// <summary>
    /// Report type string this provider answers for.
    /// </summary>
    public override string ReportType => "accountAccessibleResources";

    #endregion

    #region methods

    public override ReportContentData GetContentData(ReportConfigurationData reportConfiguration)
    {
        // May return null; the author field further down falls back to a placeholder text in that
        // case.
        var authorAccount = userManagementStorage.GetAccount(reportConfiguration.AuthorUserId);

        var accessRightCategories = accessRightCategoryStorage.GetAccessRightCategories();
        // Sorts in place, so both the ordered list and the id dictionary in the output share this
        // order; entries with equal DisplayOrder have no guaranteed relative order.
        Array.Sort(accessRightCategories, (c1, c2) => c1.DisplayOrder.CompareTo(c2.DisplayOrder));

        // The application-wide cap, default 1000, is read first; a report parameter, if present,
        // overrides it on the next line.
        var maxResultCount = applicationConfiguration.GetValue("reports.maxResultCounts.accountAccessibleResources", 1000);
        maxResultCount = reportConfiguration.GetParameterValue("welvanix.report.maxResultCount", maxResultCount);
        // Only passed through to the output options; it does not affect the queries.
        var accessRightDisplayMode = reportConfiguration.GetParameterValue<AccountAccessibleResourcesReportAccessRightDisplayMode>("welvanix.report.acl.displayMode", AccountAccessibleResourcesReportAccessRightDisplayMode.Bitarray);
        var childrenHierarchy = reportConfiguration.GetParameterValue<AccountAccessibleResourcesReportResourceHierarchyDisplayMode>("welvanix.report.resource.childrenHierarchy", AccountAccessibleResourcesReportResourceHierarchyDisplayMode.SelectedHierarchyAclChanged);
        var onlyChangedAclResources = childrenHierarchy.HasFlag(AccountAccessibleResourcesReportResourceHierarchyDisplayMode.SelectedHierarchyAclChanged);
        var maxDepth = reportConfiguration.GetParameterValue("welvanix.report.resource.acl.hierarchyMaxChildrenLevel", int.MaxValue);
        var commonAccountReferencesValue = reportConfiguration.GetParameterValue<AccountAccessibleResourcesReportCommonAccountReferencesMode>("welvanix.report.commonAccountReferences", AccountAccessibleResourcesReportCommonAccountReferencesMode.None);
        var commonAccountReferences = new List<AccountReferenceData>();
        var showGroupMembers = reportConfiguration.GetParameterValue("welvanix.report.account.showGroupMembers", true);
        var loggedOnUsers = commonAccountReferencesValue.HasFlag(AccountAccessibleResourcesReportCommonAccountReferencesMode.LoggedOnUsers);
        // When the flag is set, a SID-type reference built from this well-known entry's pattern is
        // added to the common references passed to every account query.
        if (loggedOnUsers)
        {
            commonAccountReferences.Add(WellKnownAccountReferences.WellKnownSids[3].Pattern.ToAccountReference(AccountReferenceTypes.SidType));
        }
        var authenticatedUsers = commonAccountReferencesValue.HasFlag(AccountAccessibleResourcesReportCommonAccountReferencesMode.AuthenticatedUsers);
        if (authenticatedUsers)
        {
            commonAccountReferences.Add(WellKnownAccountReferences.WellKnownSids[25].Pattern.ToAccountReference(AccountReferenceTypes.SidType));
        }

        // Unlike the two flags above, this one is passed to the query as a boolean rather than
        // added as a reference.
        var useDomainUsers = commonAccountReferencesValue.HasFlag(AccountAccessibleResourcesReportCommonAccountReferencesMode.DomainUsers);

        var accountIds = new HashSet<int>();
        // The Where adds each Id to the set and keeps an account only when the Add succeeds, so
        // duplicates are dropped with the first one kept; ToArray runs this exactly once.
        var accounts = queryAccounts(reportConfiguration).Where(account => accountIds.Add(account.Id)).ToArray();
        // Joins the selected account ids with the ids named in their member relations, so the
        // lookup dictionary also covers group members.
        var requestAccountIds = accounts
            .Select(account => account.Id)
            .Union(accounts.Aggregate(new List<int>(), (ids, account) =>
            {
                ids.AddRange(account.MemberRelations.Select(mr => mr.RelatedAccountId));
                return ids;
            }))
            .Distinct()
            .ToArray();
        // Keyed by Id so the report data can resolve any id found in the member relations to its
        // account.
        var accountDictionary = accountCache.GetAccountsById(DateTime.MaxValue, requestAccountIds, false).ToDictionary(account => account.Id, account => account);

        // Groups the selected resource ids by scan, so each scan's resources are read with one
        // storage call further down.
        var resourcesByScanId = new Dictionary<int, List<int>>();
        foreach (var resourceReference in reportConfiguration.ResourceReferences)
        {
            if (!resourcesByScanId.TryGetValue(resourceReference.ScanId, out var resources))
            {
                resources = [];
                resourcesByScanId.Add(resourceReference.ScanId, resources);
            }
            resources.Add(resourceReference.ResourceId);
        }

        var rootResources = new List<ResourceData>();
        var scanInformations = new List<ScanInformationData>();
        foreach (var scanId in resourcesByScanId.Keys)
        {
            // Each scan contributes its root resources and one scan information entry, in the
            // order of the dictionary keys.
            rootResources.AddRange(resourceStorage.ReadResources(scanId, [..resourcesByScanId[scanId]]));
            scanInformations.Add(resourceStorage.GetScanInformation(scanId));
        }

        // Despite its name, this holds distinct account read times; the year filter drops default
        // values such as DateTime.MinValue, whose year is 1.
        var scanIds = accounts.Select(a => a.ReadTime).Distinct().Where(d => d.Year > 2020).ToArray();

        var contents = new List<object>();
        var accountCount = 0;
        var accountAceCount = 0;

        foreach (var account in accounts)
        {
            // One result more than the cap is requested so that overflow can be detected. With a
            // cap of 1000, a reply of 1001 items sets result to true and keeps the first 1000.
            var accountAccessibleResources = ServiceManager.ReceiveQueryStorageData<AccountAccessibleResourceData>(queryId =>
                resourceStorage.QueryAccountAccessibleResources(account, [..commonAccountReferences], useDomainUsers, onlyChangedAclResources, [..rootResources], maxDepth, 0, maxResultCount + 1, queryId));
            var result = accountAccessibleResources.Length > maxResultCount;
            var resources = accountAccessibleResources.Length <= maxResultCount ? accountAccessibleResources : accountAccessibleResources.Take(maxResultCount).ToArray();
            contents.Add(new { account, result, resources });
            // Totals count the resources kept after the cap, not the raw query results.
            accountCount += resources.Length;
            accountAceCount += resources.Sum(ar => ar.AccountAces.Length);
        }

        // The statistics mix counts. warningAccountAceCount is the number of accounts, and
        // errorAccountAceCount is at least 50. For example, 12000 counted resources gives 12000 /
        // 100 = 120.
        var contentData = new ReportContentData
        {
            ContentData = new
            {
                report = new
                {
                    title = reportConfiguration.Title,
                    author = authorAccount != null ? authorAccount.AccountInformation.Name ?? "<user unknown>" : "null <user unknown>",
                    creationTime = currentTime.GetCurrentUtcTime(),
                    data = new
                    {
                        accounts = accountDictionary,
                        accountReferences = accounts,
                        scanInformations = scanInformations,
                        modificationTimes = scanIds,
                        rootResources = rootResources
                    },
                    options = new
                    {
                        showGroupMembers,
                        loggedOnUsers,
                        authenticatedUsers,
                        useDomainUsers,
                        onlyChangedAclResources,
                        hierarchyChildDepth = maxDepth,
                        accessMaskDisplayMode = accessRightDisplayMode,
                        maxResultCount = maxResultCount
                    }
                },
                statistics = new
                {
                    totalAccountCount = accountCount,
                    totalAccountAceCount = accountAceCount,
                    warningAccountAceCount = accounts.Length,
                    errorAccountAceCount = Math.Max(50, accountCount / 100)
                },
                accessRightCategories,
                accessRightCategoryDictionary = accessRightCategories.ToDictionary(c => c.Id, c => c),
                contents
            }
        };

        return contentData;
    }

    /// <summary>
    /// A null AccountReferences list is treated as empty.
    /// </summary>
    private AccountData[] queryAccounts(ReportConfigurationData reportConfiguration)
    {
        return accountCache.GetAccountsByReference(DateTime.MaxValue, reportConfiguration.AccountReferences ?? [], false);
    }

    #endregion

    #region injected services

    /// <summary>
    /// These fields are filled by the framework at the Activate run level and must be set before
    /// GetContentData runs.
    /// </summary>
    [InjectedService(RunLevel.Activate)] private IUserManagementStorage userManagementStorage;
    [InjectedService(RunLevel.Activate)] private IResourceStorage resourceStorage;
    [InjectedService(RunLevel.Activate)] private IAccountCache accountCache;
    [InjectedService(RunLevel.Activate)] private ICurrentTime currentTime;
    [InjectedService(RunLevel.Activate)] private IAccessRightCategoryStorage accessRightCategoryStorage;
    [InjectedService(RunLevel.Activate)] private IApplicationConfiguration applicationConfiguration;

    #endregion
}
