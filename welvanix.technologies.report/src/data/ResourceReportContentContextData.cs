/*
 * Gathers everything a resource report needs before rendering: the configured resources and their
 * children from the resource storage, the accounts named in their ACLs together with related
 * accounts, access-right categories, the author account and the ACL display options. All of it is
 * computed once in the constructor, and the order of steps there matters. queryResources fills
 * Resources and the scan id set, queryAccounts then reads Resources, and the read times and scan
 * list are derived from both results. After construction the instance is only read through its
 * properties, and IgnoreAce applies the same well-known-account rule that was used when the
 * accounts were collected.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.userManagement;
using welvanix.core.framework.interfaces.localization;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using System.Globalization;
using static welvanix.technologies.core.extensions.PropertyExtension;
using static welvanix.technologies.report.constants.ReportConfigurationProperties;
using static welvanix.technologies.report.extensions.ReportConfigurationExtension;

namespace welvanix.technologies.report.data
{
    public sealed class ResourceReportContentContextData
    {
        #region Fields

        /// <summary>
        /// Culture taken from the configuration, used to localize the names of well-known groups.
        /// </summary>
        private readonly CultureInfo cultureInfo;
        private readonly ServiceManager serviceManager;
        /// <summary>
        /// Scan ids taken from the configured resource references; it stays null until
        /// queryResources runs and is then used by the constructor to filter ResourceScans.
        /// </summary>
        private HashSet<int>? scanIds;
        private readonly IResourceStorage resourceStorage;
        private readonly IAccountCache accountCache;
        private readonly IWellKnownAccountDetector wellKnownAccountDetector;
        private readonly ILanguageStrings languageStrings;

        #endregion

        #region Constructors

        public ResourceReportContentContextData(ServiceManager serviceManager, ReportConfigurationData reportConfiguration)
        {
            this.serviceManager = serviceManager;
            // GetCultureInfo throws for a null or unknown culture name, so a configuration with a
            // bad CultureName fails construction at this point.
            this.cultureInfo = CultureInfo.GetCultureInfo(reportConfiguration.CultureName);
            this.resourceStorage = this.serviceManager.GetFeature<IResourceStorage>(true);
            this.accountCache = this.serviceManager.GetFeature<IAccountCache>(true);
            this.wellKnownAccountDetector = this.serviceManager.GetFeature<IWellKnownAccountDetector>(true);
            this.languageStrings = this.serviceManager.GetFeature<ILanguageStrings>(true);

            // Get Report Creator User
            IUserManagementStorage welvanixUserManagementStorage = this.serviceManager.GetFeature<IUserManagementStorage>(true);

            this.WelvanixAccount = welvanixUserManagementStorage.GetAccount(reportConfiguration.AuthorUserId);

            // Get capabilities
            IAccessRightCategoryStorage categoryStorage = this.serviceManager.GetFeature<IAccessRightCategoryStorage>(true);

            this.Categories = categoryStorage.GetAccessRightCategories();
            // The dictionary is built before the sort below, so the later reordering does not
            // affect it; ToDictionary throws if two categories share a name.
            this.NameCategories = this.Categories.ToDictionary(arc => arc.Name, arc => arc);

            // Sorts the fetched array in place by DisplayOrder, which leaves Categories in display
            // order.
            Array.Sort(this.Categories, (c1, c2) => c1.DisplayOrder.CompareTo(c2.DisplayOrder));

            // Determine Ace Generation Rules
            this.ChildrenAcl = reportConfiguration.GetParameterValue("welvanix.report.resource.childrenAcl", ResourceChildrenAccessControlListComplete);
            // These literal key names equal the constants ResourceChildrenAccessControlList,
            // AccessControlListDisplayMode and ResourceIgnoreWellKnown and must stay in step with
            // them. The default display mode is 1 + 4 + 8 + 64 = 77, which combines anomalies,
            // owner, access-right statistics and propagation.
            this.AclDisplayMode = reportConfiguration.GetParameterValue("welvanix.report.acl.displayMode", AccessControlListDisplayModeAnomalies | AccessControlListDisplayModeOwner | AccessControlListDisplayModeAccessRightStatistics | AccessControlListDisplayModeAccessRightPropagation);
            // IgnoreWellKnown must be set before the queries below, because queryAccounts filters
            // the account references by it.
            this.IgnoreWellKnown = reportConfiguration.GetParameterValue("welvanix.report.resource.ignoreWellKnown", true);

            // Query resources and accounts
            this.queryResources(reportConfiguration);

            // Build result data and ignore not read yet accounts
            this.queryAccounts();
            // Keeps the distinct read times whose year is later than the cutoff in the filter,
            // which drops the default DateTime of accounts that have not been read yet.
            this.AccountReadTimes = this.AllAccounts.Values.Select(a => a.ReadTime).Distinct().Where(d => d.Year > 2020).ToArray();

            // Determine scans referenced in resources
            this.ResourceScans = this.resourceStorage.GetAllAvailableResourceScans().Where(scanInformation => this.scanIds.Contains(scanInformation.ScanId)).ToArray();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true for a null entry, for an entry without an account reference, or for a
        /// well-known account while IgnoreWellKnown is set. This is the same rule queryAccounts
        /// uses, so an entry that is not ignored here had its account reference passed to the
        /// account cache.
        /// </summary>
        public bool IgnoreAce(AccessControlListEntryData? ace)
        {
            return ace == null || ace.AccountReference == null || (this.IgnoreWellKnown && this.wellKnownAccountDetector.IsWellKnownAccount(ace.AccountReference));
        }

        /// <summary>
        /// Reads the hierarchy, level and result-count settings. It then queries each scan's
        /// referenced resources and adds them to Resources until the count limit is exceeded.
        /// </summary>
        private void queryResources(ReportConfigurationData reportConfiguration)
        {
            // Determine Resource Restriction
            this.ConfiguredResources = new List<ResourceData>();
            this.Resources = new List<ResourceData>();

            // A missing key falls back to the string of None and a value that cannot be parsed
            // falls back to None, so both cases add no children.
            if(!int.TryParse(reportConfiguration.Properties.GetValue("welvanix.report.resource.childrenHierarchy") ?? ResourceChildrenHierarchyNone.ToString(), out int childrenHierarchy))
            {
                childrenHierarchy = ResourceChildrenHierarchyNone;
            }

            this.ChildrenHierarchy = childrenHierarchy;

            if(!int.TryParse(reportConfiguration.Properties.GetValue("welvanix.report.resource.acl.hierarchyMaxChildrenLevel") ?? int.MaxValue.ToString(), out int hierarchyMaxLevel))
            {
                hierarchyMaxLevel = int.MaxValue;
            }

            // Get MaxResultCount
            if(!int.TryParse(reportConfiguration.Properties.GetValue("welvanix.report.maxResultCount") ?? "100", out int maxResultCount))
            {
                // A missing key reads as 100, while a value that cannot be parsed becomes 500
                // before clamping.
                maxResultCount = 500;
            }

            // Clamps the count to the range 50 to 5000: 10 becomes 50, 9000 becomes 5000, and 100
            // stays 100.
            maxResultCount = Math.Max(50, Math.Min(5000, maxResultCount));
            this.MaxResourceCount = maxResultCount;
            this.serviceManager.GetFeature<ILogger>(true).Debug(this.GetType().Name, $"this.MaxResourceCount = {this.MaxResourceCount}");
            // Query resources per scan
            this.HierarchyMaxChildrenLevel = hierarchyMaxLevel;

            // Groups the configured resource ids by scan so that each scan is queried once; a
            // resource listed twice collapses into a single id.
            Dictionary<int, HashSet<int>> scanResourceIds = new();

            // A null ResourceReferences is treated as empty, which leaves both scanIds and
            // Resources empty.
            foreach(ResourceReferenceData resourceReference in reportConfiguration.ResourceReferences ?? Array.Empty<ResourceReferenceData>())
            {
                if(!scanResourceIds.TryGetValue(resourceReference.ScanId, out HashSet<int>? resourceIds))
                {
                    resourceIds = new HashSet<int>();
                    scanResourceIds.Add(resourceReference.ScanId, resourceIds);
                }

                resourceIds.Add(resourceReference.ResourceId);
            }

            this.scanIds = scanResourceIds.Keys.ToHashSet();

            foreach(KeyValuePair<int, HashSet<int>> resourceIds in scanResourceIds)
            {
                // Requests one row more than the limit, so that a single scan exceeding the limit
                // on its own is still detected as truncated.
                List<ResourceData> resources = this.queryScanResources(childrenHierarchy, hierarchyMaxLevel, resourceIds.Key, resourceIds.Value, maxResultCount + 1);

                // ConfiguredResources keeps only rows whose id was configured directly, not
                // hierarchy children, and it is not cut when Resources is truncated.
                this.ConfiguredResources.AddRange(resources.Where(r => resourceIds.Value.Contains(r.ResourceId)));
                this.Resources.AddRange(resources);

                // The limit applies to the total across all scans. With a limit of 100, a first
                // scan of 60 rows and a second of 101 make 161 rows; these are cut back to 100,
                // IsTruncated is set, and any remaining scans are skipped.
                if(this.Resources.Count > maxResultCount)
                {
                    this.Resources.RemoveRange(maxResultCount, this.Resources.Count - maxResultCount);
                    this.IsTruncated = true;
                    this.serviceManager.GetFeature<ILogger>(true).Debug(this.GetType().Name, $"this.IsTruncated = {this.IsTruncated}");
                    break;
                }
            }
        }

        /// <summary>
        /// Runs one storage query for a scan and collects the streamed rows; it returns an empty
        /// list when QueryResources reports failure.
        /// </summary>
        private List<ResourceData> queryScanResources(int childrenHierarchy, int hierarchyMaxLevel, int scanId, HashSet<int> resourceIds, int maxResourceCount)
        {
            List<ResourceData> resources = new();
            Guid queryGuid = Guid.NewGuid();

            // The receiver stream is opened under a new Guid before the query is issued, and the
            // same Guid is passed to QueryResources, so the rows are read back from this stream.
            // The using block disposes the stream afterwards.
            using(welvanix.core.framework.services.communication.stream.QueueReceiverStream<ResourceData> resourceStream = new(this.serviceManager, queryGuid.ToString(), 20 * 6))
            {
                StorageQueryData query = this.buildStorageQuery(resourceIds, childrenHierarchy, hierarchyMaxLevel, maxResourceCount);
                bool successful = this.resourceStorage.QueryResources(scanId, 255, query, queryGuid);

                if(successful)
                {
                    while(resourceStream.Read(out ResourceData resource))
                    {
                        resources.Add(resource);
                    }
                }
            }

            return resources;
        }

        /// <summary>
        /// Builds a query that matches the configured ids, optionally ORs it with a hierarchy
        /// condition, and pages it from index 0 for maxResourceCount rows.
        /// </summary>
        private StorageQueryData buildStorageQuery(HashSet<int> resourceIds, int hierarchyChildren, int hierarchyMaxLevel, int maxResourceCount)
        {
            QueryData resourceIdQuery = new QueryData { Operation = QueryData.ValueInListOperation, Name = nameof(ResourceData.ResourceId), Values = resourceIds.Select(id => id.ToString()).ToArray() };
            QueryData? hierarchyQuery = null;

            if(hierarchyChildren > ResourceChildrenHierarchyNone)
            {
                switch(hierarchyChildren)
                {
                    case ResourceChildrenHierarchyAll:
                        hierarchyQuery = this.buildHierarchyParentResourceIdQuery(resourceIds);
                        break;
                    // Children of a configured resource whose HierarchyChildResourceAclFlags have
                    // the bit with value 1 set.
                    case ResourceChildrenHierarchyChangedAccessRights:
                        hierarchyQuery = new QueryData
                        {
                            Operation = QueryData.AndOperation,
                            FirstOperand = this.buildHierarchyParentResourceIdQuery(resourceIds),
                            SecondOperand = new QueryData { Operation = QueryData.ValueNumberAnyBitPresentOperation, Name = "HierarchyChildResourceAclFlags", Value = 1.ToString() }
                        };
                        break;
                }

                // A level of zero or less adds no level limit. For example, ids {5, 7}, mode All
                // and level 2 produce: ResourceId in [5, 7] OR (HierarchyParentResourceId in [5,
                // 7] AND HierarchyChildResourceLevelDifference <= 2).
                if(hierarchyMaxLevel > 0)
                {
                    hierarchyQuery = hierarchyQuery == null ? new QueryData { Operation = QueryData.ValueNumberLessOrEqualOperation, Name = "HierarchyChildResourceLevelDifference", Value = hierarchyMaxLevel.ToString() } : new QueryData { Operation = QueryData.AndOperation, FirstOperand = hierarchyQuery, SecondOperand = new QueryData { Operation = QueryData.ValueNumberLessOrEqualOperation, Name = "HierarchyChildResourceLevelDifference", Value = hierarchyMaxLevel.ToString() } };
                }
            }

            // Without a hierarchy condition the query matches only the configured ids.
            return new StorageQueryData
            {
                Query = hierarchyQuery == null ? resourceIdQuery : new QueryData { Operation = QueryData.OrOperation, FirstOperand = resourceIdQuery, SecondOperand = hierarchyQuery },
                Paging = new QueryResultPagingData { StartIndex = 0, Count = maxResourceCount }
            };
        }

        /// <summary>
        /// Matches resources whose hierarchy parent id is one of the configured ids.
        /// </summary>
        private QueryData buildHierarchyParentResourceIdQuery(HashSet<int> resourceIds)
        {
            return new QueryData { Operation = QueryData.ValueInListOperation, Name = "HierarchyParentResourceId", Values = resourceIds.Select(id => id.ToString()).ToArray() };
        }

        /// <summary>
        /// Collects the owner and ACE account references of every loaded resource, loads those
        /// accounts from the account cache, and then loads the accounts linked to them through
        /// MemberRelations. It finally builds the named and sorted group list.
        /// </summary>
        private void queryAccounts()
        {
            this.AllAccounts = new Dictionary<int, AccountData>();
            // The comparer makes equal references collapse into one entry, so each account
            // reference is requested only once.
            HashSet<AccountReferenceData> accountReferences = new(new AccountReferenceEqualityComparer());

            foreach(ResourceData resource in this.Resources)
            {
                if(resource.Acl?.OwnerAccountReference != null)
                {
                    if(!this.IgnoreWellKnown || !this.wellKnownAccountDetector.IsWellKnownAccount(resource.Acl.OwnerAccountReference))
                    {
                        accountReferences.Add(resource.Acl.OwnerAccountReference);
                    }
                }

                if(resource.Acl?.Aces != null)
                {
                    foreach(AccessControlListEntryData? ace in resource.Acl.Aces)
                    {
                        if(ace?.AccountReference != null)
                        {
                            if(!this.IgnoreWellKnown || !this.wellKnownAccountDetector.IsWellKnownAccount(ace.AccountReference))
                            {
                                accountReferences.Add(ace.AccountReference);
                            }
                        }
                    }
                }
            }

            AccountData[] accounts = this.accountCache.GetAccountsByReference(DateTime.MaxValue, accountReferences.ToArray());
            HashSet<int> accountIds = new(accounts.Select(a => a.Id));
            HashSet<int> relatedAccountIds = new();
            
            foreach(AccountData account in accounts)
            {
                this.AllAccounts[account.Id] = account;
                
                // Related ids that were already in the first result are not fetched again. The
                // remaining ids are loaded by id below and added to AllAccounts, but they never
                // join GroupAccounts.
                foreach(AccountRelationData relation in account.MemberRelations)
                {
                    if(!accountIds.Contains(relation.RelatedAccountId))
                    {
                        relatedAccountIds.Add(relation.RelatedAccountId);
                    }
                }
            }

            foreach(AccountData account in this.accountCache.GetAccountsById(DateTime.MaxValue, relatedAccountIds.ToArray()))
            {
                this.AllAccounts[account.Id] = account;
            }

            // GroupAccounts takes only group-type accounts from the first lookup. Each group's
            // name is filled in this order: its own Name, then its localized well-known name, then
            // the value GetMandatoryValue returns for the listed property names, with an empty
            // string turned into null.
            this.GroupAccounts = accounts.Where(a => ObjectTypes.IsTypeOf(a.Type, ObjectTypes.Group)).Select(group =>
            {
                group.Name = !string.IsNullOrEmpty(group.Name) ? group.Name : (group.WellKnownName != null ? this.languageStrings.GetLanguageString(group.WellKnownName, this.cultureInfo) : this.getStringOrNull(group.Properties.GetMandatoryValue(new[] { "cn", "displayName", "name", "userPrincipalName", "sAMAccountName", "distinguishedName", "objectSid" })))!;

                return group;
            }).Cast<object>().ToList();

            // Sorts by name with an ordinal comparison; the elements are stored as object and are
            // cast back to AccountData for the comparison.
            this.GroupAccounts.Sort((g1, g2) => string.Compare(((AccountData)g1).Name, ((AccountData)g2).Name, StringComparison.Ordinal));
        }

        private string? getStringOrNull(string value)
        {
            return !string.IsNullOrEmpty(value) ? value : null;
        }
        
        #endregion
        #region Properties (Getter/Setter)

        public WelvanixAccountData WelvanixAccount { get; private set; }
        
        public AccessRightCategoryData[] Categories { get; }

        public Dictionary<string, AccessRightCategoryData> NameCategories { get; private set; }

        public bool IgnoreWellKnown { get; }

        public int ChildrenAcl { get; private set; }

        public int AclDisplayMode { get; private set; }

        public int ChildrenHierarchy { get; private set; }

        public int HierarchyMaxChildrenLevel { get; private set; }

        /// <summary>
        /// Resources named directly in the configuration, taken from all queried scans.
        /// </summary>
        public List<ResourceData> ConfiguredResources { get; private set; }

        /// <summary>
        /// All queried rows, including hierarchy children, capped at MaxResourceCount.
        /// </summary>
        public List<ResourceData> Resources { get; private set; }

        /// <summary>
        /// Keyed by account id; holds the owner and ACE accounts as well as the related accounts
        /// loaded after them.
        /// </summary>
        public Dictionary<int, AccountData> AllAccounts { get; private set; }

        public List<object> GroupAccounts { get; private set; }

        public DateTime[] AccountReadTimes { get; private set; }

        public ScanInformationData[] ResourceScans { get; private set; }

        public int MaxResourceCount { get; private set; }

        /// <summary>
        /// True when more rows came back than MaxResourceCount and Resources was cut to that count.
        /// </summary>
        public bool IsTruncated { get; private set; }

        #endregion
    }
}
