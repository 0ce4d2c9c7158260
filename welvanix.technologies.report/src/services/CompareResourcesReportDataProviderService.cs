/*
 * Builds the data for a resource comparison report, showing which access rights each account holds
 * on each of a capped set of requested resources. GetContentData reads the limit and loads
 * resources scan by scan through queryResources, queryScanResources and buildStorageQuery.
 * queryAccounts then collects the accounts named in their ACLs, plus one level of members. After
 * duplicate accounts are dropped, calculateReportData builds one row per qualifying account with
 * one cell per resource. The result is wrapped, together with scan information and category
 * lookups, in an anonymous object inside ReportContentData.
 */
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.services.communication.stream;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.report.data;

namespace welvanix.technologies.report.services
{
    public sealed class CompareResourcesReportDataProviderService : ReportDataProviderService
    {
        /// <summary>
        /// The injected services below are only read in this class, by GetContentData and its
        /// helpers.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private ILanguageStrings languageStrings;
        [InjectedService(RunLevel.Activate)]
        private IUserManagementStorage userManagementStorage;
        [InjectedService(RunLevel.Activate)]
        private IResourceStorage resourceStorage;
        [InjectedService(RunLevel.Activate)]
        private IAccountCache accountCache;
        [InjectedService(RunLevel.Activate)]
        private ICurrentTime currentTime;
        [InjectedService(RunLevel.Activate)]
        private IAccessRightCategoryStorage accessRightCategoryStorage;

        public override string ReportType => "compareResources";

        public override ReportContentData GetContentData(ReportConfigurationData reportConfiguration)
        {
            WelvanixAccountData authorAccount = userManagementStorage.GetAccount(reportConfiguration.AuthorUserId);

            var cultureInfo = CultureInfo.GetCultureInfo(reportConfiguration.CultureName);
            var accessRightCategories = accessRightCategoryStorage.GetAccessRightCategories();
            // Keyed by name for the report consumer; ToDictionary throws if two categories share a
            // name.
            var accessRightCategoryNameCategories = accessRightCategories.ToDictionary(arc => arc.Name, arc => arc);

            // A missing property becomes 100, and a value that is not an integer becomes 500.
            var maxResourceCountProperty = reportConfiguration.Properties.GetValue("welvanix.report.maxResultCount") ?? 100.ToString();
            if (!int.TryParse(maxResourceCountProperty, out int maxResourceCount))
            {
                maxResourceCount = 500;
            }
            // Clamped to 50..5000, e.g. 20 gives 50 and 10000 gives 5000. One resource more than
            // this limit is requested next, so resources.Count > maxResourceCount later signals
            // truncation.
            maxResourceCount = Math.Max(50, Math.Min(5000, maxResourceCount));

            // get all resource data
            this.queryResources(reportConfiguration, maxResourceCount + 1, out var resources, out var scanIds);
            // get all account data
            this.queryAccounts(resources, out var accounts);

            // fix account duplicates
            var includedAccountIds = new HashSet<int>();
            // Duplicates must go before calculateReportData, whose ToDictionary on Id would throw
            // on a repeated id. The first occurrence is kept, so the name order from queryAccounts
            // is preserved.
            for (int i = 0; i < accounts.Count; i++)
            {
                if (!includedAccountIds.Add((accounts[i]).Id))
                {
                    accounts.RemoveAt(i);
                    // Step back so the item shifted into slot i by RemoveAt is checked too.
                    i--;
                }
            }


            // Distinct account read times, kept only when their year passes the filter.
            DateTime[] scanTimes = accounts.Select(a => a.ReadTime).Distinct().Where(d => d.Year > 2020).ToArray();
            // Only scans named by the configuration's resource references are listed, including
            // scans that returned no resources.
            var scanInformations = resourceStorage.GetAllAvailableResourceScans()
                .Where(scanInformation => scanIds.Contains(scanInformation.ScanId))
                .ToArray();
            this.LogInfo($"{resources.Count} resources, {accounts.Count} accounts");
            var reportData = this.calculateReportData(cultureInfo, accessRightCategories, resources, accounts);

            this.LogDebug($"Report resources truncated = {resources.Count > maxResourceCount}, maxResourceCount = {maxResourceCount}");
            return new ReportContentData
            {
                ContentData = new
                {
                    reportConfiguration = new
                    {
                        title = reportConfiguration.Title,
                        authorDisplayName = authorAccount == null ? "null <user unknown>" : authorAccount.AccountInformation.Name ?? "<user unknown>",
                        exportDateTimeUtc = this.currentTime.GetCurrentUtcTime(),
                        properties = new
                        {
                            scanInformations = scanInformations,
                            scanTimes = scanTimes,
                            resources = resources,
                        },
                    },
                    accessRightCategories = accessRightCategories,
                    accessRightCategoryNameCategories = accessRightCategoryNameCategories,
                    accounts = reportData.Accounts,
                    resources = reportData.ResourceUris,
                    maxResourceCount = maxResourceCount,
                    isResourceCountTruncated = resources.Count > maxResourceCount,
                },
            };
        }

        /// <summary>
        /// Collects every account referenced as owner or in an ACE of any resource ACL. It then
        /// adds the members of accounts passing the first ObjectTypes check that are not loaded
        /// yet, and sorts by name. Member expansion runs once, so members of the added accounts are
        /// not expanded further.
        /// </summary>
        private void queryAccounts(List<ResourceData> resources, out List<AccountData> accounts)
        {
            accounts = new List<AccountData>();

            var resourcesGroupedByScanId = new Dictionary<int, List<ResourceData>>();
            foreach (var resource in resources)
            {
                if (!resourcesGroupedByScanId.TryGetValue(resource.ScanId, out List<ResourceData> scanResources))
                {
                    scanResources = new List<ResourceData>();
                    resourcesGroupedByScanId.Add(resource.ScanId, scanResources);
                }
                scanResources.Add(resource);
            }

            // One set is shared by all scan groups, and its comparer decides equality, so a
            // reference seen on many resources is looked up once.
            var accountReferences = new HashSet<AccountReferenceData>(new AccountReferenceEqualityComparer());
            foreach (var kv in resourcesGroupedByScanId)
            {
                kv.Value.Aggregate(accountReferences, (list, resource) =>
                {
                    if (resource.Acl?.OwnerAccountReference != null)
                    {
                        list.Add(resource.Acl.OwnerAccountReference);
                    }
                    if (resource.Acl?.Aces?.Length > 0)
                    {
                        foreach (var aceData in resource.Acl.Aces)
                        {
                            list.Add(aceData.AccountReference);
                        }
                    }
                    return list;
                });
            }
            accounts = accountCache.GetAccountsByReference(DateTime.MaxValue, accountReferences.ToArray(), false).ToList();
            // resolve group memberships
            var includedAccountsIds = accounts
                .Where(account => ObjectTypes.IsTypeOf(account.Type, 536871424))
                .Aggregate(new HashSet<int>(), (list, group) =>
                {
                    foreach (var relation in group.MemberRelations)
                    {
                        list.Add(relation.RelatedAccountId);
                    }
                    return list;
                });
            // Member ids already present are removed so only missing members are fetched; e.g.
            // members {3,7} with account 3 loaded fetch only 7.
            var includedAccountIds = includedAccountsIds.Except(accounts.Select(account => account.Id)).ToArray();
            accounts.AddRange(accountCache.GetAccountsById(DateTime.MaxValue, includedAccountIds, false));

            // The ordinal case-insensitive sort fixes the row order of the report.
            accounts.Sort((a1, a2) => string.Compare(a1.Name, a2.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds one AccountReportData per account passing the second ObjectTypes check, each with
        /// one cell per resource in ResourceUris order so the cells line up with resource columns.
        /// Accounts failing the check still serve as membership sources through accountIdAccounts.
        /// </summary>
        private ReportData calculateReportData(CultureInfo cultureInfo, AccessRightCategoryData[] categories, List<ResourceData> resources, List<AccountData> accounts)
        {
            var reportData = new ReportData();
            var categoryIdCategories = categories.ToDictionary(c => c.Id, c => c);
            var accountIdAccounts = accounts.ToDictionary(a => a.Id, a => a);
            var accessRights = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // resource data
            reportData.ResourceUris.AddRange(resources.Select(resource => resource.Uri));

            foreach (var account in accounts)
            {
                if (ObjectTypes.IsTypeOf(account.Type, 536871168))
                {
                    // An account matches an ACE through its own references or those of any loaded
                    // account it is a direct member of. Memberships pointing to accounts not in
                    // the list are ignored.
                    var accountReferences = account.AccountReferences
                        .Union(account.MemberOfRelations.Aggregate(new List<AccountReferenceData>(), (list, relation) =>
                        {
                            if (accountIdAccounts.TryGetValue(relation.RelatedAccountId, out var relatedAccount))
                            {
                                list.AddRange(relatedAccount.AccountReferences);
                            }
                            return list;
                        }))
                        .ToHashSet(new AccountReferenceEqualityComparer());
                    var accountData = new AccountReportData { Name = account.Name };
                    foreach (var resource in resources)
                    {
                        // The set is reused across resources and cleared so rights never carry
                        // over from one cell to the next.
                        accessRights.Clear();
                        if (resource.Acl?.Aces?.Length > 0)
                        {
                            foreach (var ace in resource.Acl.Aces)
                            {
                                if (accountReferences.Contains(ace.AccountReference))
                                {
                                    // An unknown category id shows as ?. The case-insensitive set
                                    // merges equal labels, e.g. two ACEs localizing to the same
                                    // word give one entry.
                                    var accessRight = categoryIdCategories.TryGetValue(ace.AccessRightCategoryId, out var accessRightCategory) ? this.languageStrings.GetLanguageString(accessRightCategory.Code, cultureInfo) : "?";
                                    accessRights.Add(accessRight);
                                }
                            }
                        }
                        // Labels are joined by spaces, or - when no ACE matches, so every resource
                        // still gets a cell.
                        accountData.ResourceAccessRights.Add(accessRights.Count > 0 ? string.Join(" ", accessRights) : "-");
                    }
                    reportData.Accounts.Add(accountData);
                }
            }

            return reportData;
        }

        /// <summary>
        /// Groups the requested ids by scan and queries each scan separately, stopping once the
        /// combined list exceeds maxResourceCount and trimming it to that count. Example with 101
        /// passed in: scan A yields 80 and scan B 60, giving 140, which is cut to 101 and ends the
        /// loop. A null ResourceReferences yields no resources and an empty scanIds.
        /// </summary>
        private void queryResources(ReportConfigurationData reportConfiguration, int maxResourceCount, out List<ResourceData> resources, out HashSet<int> scanIds)
        {
            resources = new List<ResourceData>();

            // group resource ids by scan id
            var scanGroupedResourceIds = new Dictionary<int, HashSet<int>>();
            foreach (var resourceReference in reportConfiguration.ResourceReferences ?? Array.Empty<ResourceReferenceData>())
            {
                if (!scanGroupedResourceIds.TryGetValue(resourceReference.ScanId, out var resourceIds))
                {
                    resourceIds = new HashSet<int>();
                    scanGroupedResourceIds.Add(resourceReference.ScanId, resourceIds);
                }
                resourceIds.Add(resourceReference.ResourceId);
            }

            scanIds = scanGroupedResourceIds.Keys.ToHashSet();
            foreach (var resourceIds in scanGroupedResourceIds)
            {
                var scanResources = this.queryScanResources(resourceIds.Key, resourceIds.Value, maxResourceCount);
                // Results are filtered again to the ids requested for this scan.
                resources.AddRange(scanResources.Where(r => resourceIds.Value.Contains(r.ResourceId)));

                if (resources.Count > maxResourceCount)
                {
                    // remove outer limit resources to avoid too high variability of memory consumption
                    resources.RemoveRange(maxResourceCount, resources.Count - maxResourceCount);
                    break;
                }
            }
        }

        /// <summary>
        /// The receiver stream is opened on a fresh query id before the query starts, so rows sent
        /// under that id can be read; reading goes on until Read returns false. If QueryResources
        /// returns false, the list stays empty.
        /// </summary>
        private List<ResourceData> queryScanResources(int scanId, HashSet<int> resourceIds, int maxResourceCount)
        {
            var data = new List<ResourceData>();
            var queryId = Guid.NewGuid();
            using (var receiverStream = new QueueReceiverStream<ResourceData>(this.ServiceManager, queryId.ToString(), 120))
            {
                if (this.resourceStorage.QueryResources(scanId, 255, buildStorageQuery(resourceIds, maxResourceCount), queryId))
                {
                    while (true)
                    {
                        if (!receiverStream.Read(out ResourceData resource))
                        {
                            break;
                        }
                        data.Add(resource);
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// Selects resources whose ResourceId is among the given ids, passed as strings, limited to
        /// the first maxResourceCount rows, so each scan query is capped on its own.
        /// </summary>
        private StorageQueryData buildStorageQuery(HashSet<int> resourceIds, int maxResourceCount)
        {
            return new StorageQueryData
            {
                Query = new QueryData
                {
                    Operation = 32,
                    Name = nameof(ResourceData.ResourceId),
                    Values = resourceIds.Select(id => id.ToString()).ToArray(),
                },
                Paging = new QueryResultPagingData
                {
                    StartIndex = 0,
                    Count = maxResourceCount,
                },
            };
        }

        private sealed class AccountReportData
        {
            public string Name { get; set; }
            /// <summary>
            /// One entry per resource, in the order of ReportData.ResourceUris.
            /// </summary>
            public List<object> ResourceAccessRights { get; } = new List<object>();
        }

        private sealed class ReportData
        {
            public List<object> ResourceUris { get; } = new List<object>();
            public List<object> Accounts { get; } = new List<object>();
        }
    }
}
