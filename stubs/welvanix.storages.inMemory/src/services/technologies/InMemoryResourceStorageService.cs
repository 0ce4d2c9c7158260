// Stand-in for SQL Server: the resource scans in memory, in place of 028's MsSqlResourceStorageService.
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.core.framework.constants.security;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.query;

namespace welvanix.storages.inMemory.services.technologies
{
    /// <summary>
    /// Scans with their resources, kept in the project's ResourceCollectionData. The writers' collections wait until
    /// their writer has finished and the scan is closed; closing merges them, numbers the resource tree (nested set,
    /// children flags, children ACL flags) and, for a rescan, puts the rescanned resources into the original scan.
    /// Queries run through the project's InMemoryResourceQueryProcessor and send their results over the queue streams.
    /// </summary>
    public sealed class InMemoryResourceStorageService : InMemoryStorageService, IResourceStorage, IResourceScanStorage
    {
        private sealed class Scan
        {
            public ScanInformationData Information;
            public int OriginalScanId;
            public DateTime EndTime;
            public ResourceCollectionData Resources = new ResourceCollectionData();
            public readonly List<(Guid WriterId, ResourceCollectionData Resources, bool Finished)> Collections = new List<(Guid, ResourceCollectionData, bool)>();
            public readonly Dictionary<(int, int), int> TaskCounts = new Dictionary<(int, int), int>();
            public readonly List<(ScanResourceData Resource, int SystemEntryPointId, DateTime DequeueTime)> Unprocessed = new List<(ScanResourceData, int, DateTime)>();
            public readonly List<ResourceReferenceData> Modified = new List<ResourceReferenceData>();
        }

        private const int ContainerType = 0x40000000;
        private const int DocumentType = 0x20000000;
        private readonly Dictionary<int, Scan> scans = new Dictionary<int, Scan>();
        private long nextCollectionId;
        private long nextUnprocessedId;

        private readonly InMemoryAccountStorageService accountStorage;

        public InMemoryResourceStorageService(InMemoryAccountStorageService accountStorage) => this.accountStorage = accountStorage;

        protected override string[] ServiceNames { get; } = { "welvanix.resource.storage", "welvanix.resource.scanStorage" };

        public int CreateScan(int userId, int mode, DateTime scanTime, RelativeSystemEntryPointData[] relativeSystemEntryPoints, int originalScanId)
        {
            var scan = new Scan
            {
                Information = new ScanInformationData { ScanId = (int)NextId("technologies.scans"), UserId = userId, Mode = mode, StartTime = scanTime, RelativeSystemEntryPoints = Copy(relativeSystemEntryPoints) },
                OriginalScanId = originalScanId
            };
            lock (access)
                scans[scan.Information.ScanId] = scan;
            return scan.Information.ScanId;
        }

        public int GetScanResourceCount(int scanId) => GetResourceCount(scanId);

        public int GetMaxResourceId(int scanId)
        {
            lock (access)
                return find(scanId)?.Resources.GetAllIndexedResources().Keys.DefaultIfEmpty().Max() ?? 0;
        }

        public int GetScanTaskCount(int scanId, int siteId, int systemEntryPointId)
        {
            lock (access)
                return find(scanId)?.TaskCounts.TryGetValue((siteId, systemEntryPointId), out var count) == true ? count : 0;
        }

        public int IncrementScanTaskCount(int scanId, int siteId, int systemEntryPointId) => addScanTaskCount(scanId, siteId, systemEntryPointId, 1);

        public void DecrementScanTaskCount(int scanId, int siteId, int systemEntryPointId) => addScanTaskCount(scanId, siteId, systemEntryPointId, -1);

        public int WriteResources(int scanId, Guid writerId, ResourceCollectionData resources)
        {
            lock (access)
            {
                scan(scanId).Collections.Add((writerId, resources, false));
                return (int)++nextCollectionId;
            }
        }

        public void FinishWriterResourceCollections(int scanId, Guid writerId)
        {
            lock (access)
            {
                var collections = scan(scanId).Collections;
                for (var i = 0; i < collections.Count; i++)
                    if (collections[i].WriterId == writerId)
                        collections[i] = (writerId, collections[i].Resources, true);
            }
        }

        public void AddModifiedScanResourceReferences(ResourceReferenceData[] resources)
        {
            lock (access)
                foreach (var resource in resources)
                    scan(resource.ScanId).Modified.Add(resource);
        }

        public ResourceReferenceData[] GetModifiedScanResourceReferences(int scanId)
        {
            lock (access)
                return find(scanId)?.Modified.ToArray() ?? new ResourceReferenceData[0];
        }

        public void EnqueueUnprocessedScanResources(int scanId, int systemEntryPointId, ScanResourceData[] scanResources)
        {
            lock (access)
                foreach (var scanResource in scanResources)
                {
                    var queued = new ScanResourceData
                    {
                        Id = ++nextUnprocessedId, SiteId = scanResource.SiteId, ParentResourceId = scanResource.ParentResourceId, IsFolder = scanResource.IsFolder,
                        Depth = scanResource.Depth, Uri = scanResource.Uri, ScanUri = scanResource.ScanUri, ParentUri = scanResource.ParentUri, ParentScanUri = scanResource.ParentScanUri,
                        SavedParentResourceId = scanResource.SavedParentResourceId, SkippedParentNames = scanResource.SkippedParentNames,
                        AnalyzerResultResourceIds = scanResource.AnalyzerResultResourceIds, ClaimId = scanResource.ClaimId
                    };
                    scan(scanId).Unprocessed.Add((queued, systemEntryPointId, DateTime.MinValue));
                }
        }

        /// <summary>Counts the queued resources of the site and entry point not handed out within the last seconds given.</summary>
        public int GetUnprocessedScanResourceCount(int scanId, int siteId, int systemEntryPointId, int minDequeueSeconds)
        {
            lock (access)
                return available(scanId, siteId, systemEntryPointId, minDequeueSeconds).Count();
        }

        /// <summary>Hands out queued resources; one not deleted within the seconds given is handed out again.</summary>
        public ScanResourceData[] DequeueUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId, int maxResourceCount, int minDequeueSeconds)
        {
            var now = currentTime.GetCurrentUtcTime();
            lock (access)
            {
                var unprocessed = scan(scanId).Unprocessed;
                var dequeued = available(scanId, siteId, systemEntryPointId, minDequeueSeconds).Take(maxResourceCount).ToArray();
                foreach (var index in dequeued)
                    unprocessed[index] = (unprocessed[index].Resource, systemEntryPointId, now);
                return dequeued.Select(index => Copy(unprocessed[index].Resource)).ToArray();
            }
        }

        public void DeleteUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId, long[] scanResourceIds)
        {
            lock (access)
                find(scanId)?.Unprocessed.RemoveAll(entry => scanResourceIds.Contains(entry.Resource.Id));
        }

        public int CloseScan(Guid taskPipelineId, string taskId, int scanId, int originalScanId, int result)
        {
            lock (access)
            {
                var closing = scan(scanId);
                foreach (var collection in closing.Collections.Where(collection => collection.Finished))
                    closing.Resources.AddResourceCollection(collection.Resources);
                closing.Collections.RemoveAll(collection => collection.Finished);

                if (originalScanId > 0 && scans.TryGetValue(originalScanId, out var original))
                {
                    original.Resources = replace(original.Resources, closing.Resources);
                    original.Modified.Clear();
                    calculateTree(original.Resources);
                }
                calculateTree(closing.Resources);
                closing.EndTime = currentTime.GetCurrentUtcTime();
                closing.Information.Result = result;
                closing.Information.Duration = closing.EndTime - closing.Information.StartTime;
            }

            uniqueIdProvider.DeleteContext("welvanix.scan." + scanId);
            return GetResourceCount(scanId);
        }

        public void DeleteScan(int scanId)
        {
            lock (access)
                scans.Remove(scanId);
        }

        /// <summary>Drops the collections that will never be imported: those of unfinished writers of closed scans.</summary>
        public void RemoveUnusedResourceData()
        {
            lock (access)
                foreach (var closed in scans.Values.Where(scan => scan.EndTime > DateTime.MinValue))
                    closed.Collections.Clear();
        }

        public ScanInformationData[] GetAllAvailableResourceScans()
        {
            lock (access)
                return scans.Values.Where(scan => scan.EndTime > DateTime.MinValue).Select(information).ToArray();
        }

        public OldestNewestScanTimeData GetOldestNewestScanTimes()
        {
            var startTimes = GetAllAvailableResourceScans().Select(scan => scan.StartTime).DefaultIfEmpty().ToArray();
            return new OldestNewestScanTimeData { OldestScanTime = startTimes.Min(), NewestScanTime = startTimes.Max() };
        }

        public ScanInformationData[] GetSystemEntryPointsResourceScans(int[] systemEntryPointIds) =>
            GetAllAvailableResourceScans().Where(scan => scan.RelativeSystemEntryPoints.Any(entryPoint => systemEntryPointIds.Contains(entryPoint.SystemEntryPointId))).ToArray();

        public ScanInformationData GetScanInformation(int scanId)
        {
            lock (access)
                return find(scanId) is { } found ? information(found) : null;
        }

        public int GetResourceCount(int scanId)
        {
            lock (access)
                return find(scanId)?.Resources.GetResourceCount() ?? 0;
        }

        public ResourceData[] ReadRootResources(int scanId)
        {
            lock (access)
                return find(scanId)?.Resources.GetRootResources() ?? new ResourceData[0];
        }

        public ResourceData[] ReadResources(int scanId, int[] objectIds)
        {
            lock (access)
                return find(scanId)?.Resources.GetResources(objectIds) ?? new ResourceData[0];
        }

        public ResourceData[] ReadChildrenResources(int scanId, int parentObjectId) => resources(scanId).Where(resource => resource.ParentResourceId == parentObjectId).ToArray();

        public ResourceCollectionData ReadChildrenResourceCollection(int scanId, int parentObjectId, int depth = 1)
        {
            lock (access)
                return find(scanId)?.Resources.GetChildrenResourceCollection(parentObjectId, depth) ?? new ResourceCollectionData();
        }

        public int GetQueryRootResourceCount(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query) => rootResources(oldestScanTime, newestScanTime, query).Length;

        public bool QueryRootResources(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query, Guid queryId) =>
            ServiceManager.SendStorageQueryResults(queryId, rootResources(oldestScanTime, newestScanTime, query));

        public int GetQueryChildrenResourceCount(int scanId, int parentResourceId, StorageQueryData query) => GetQueryResourceCount(scanId, childrenQuery(parentResourceId, query));

        public bool QueryChildrenResources(int scanId, int parentResourceId, StorageQueryData query, Guid queryId) => QueryResources(scanId, 255, childrenQuery(parentResourceId, query), queryId);

        /// <summary>The number of all resources that match, whatever page is asked for.</summary>
        public int GetQueryResourceCount(int scanId, StorageQueryData query) => matching(scanId, query.Query).Count();

        /// <summary>The matching resources of the page asked for, ordered by URI unless another order is asked for; always whole resources.</summary>
        public bool QueryResources(int scanId, int resourceParts, StorageQueryData query, Guid queryId)
        {
            Func<ResourceData, object> key = query.Sorting?.Name switch
            {
                "ResourceName" => resource => resource.Name,
                "ResourceId" => resource => resource.ResourceId,
                _ => resource => resource.Uri
            };
            return ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(InMemoryQuery.Sort(matching(scanId, query.Query), key, query.Sorting), query.Paging));
        }

        public bool QueryResourceReferences(int scanId, StorageQueryData query, Guid queryId) =>
            ServiceManager.SendStorageQueryResults(queryId, InMemoryQuery.Page(matching(scanId, query.Query), query.Paging).Select(resource => new ResourceReferenceData
            {
                ResourceReferenceId = resource.ResourceReferenceId, Uri = resource.Uri, SystemEntryPointId = resource.SystemEntryPointId, TechnologyId = resource.TechnologyId,
                ClaimId = resource.ClaimId, ScanId = resource.ScanId, ResourceId = resource.ResourceId, ParentResourceId = resource.ParentResourceId, AclId = resource.AclId
            }).ToArray());

        public int GetResourceScanWarningCount(int scanId) => resources(scanId).Sum(resource => resource.Warnings?.Length ?? 0);

        public int GetResourceScanErrorCount(int scanId) => resources(scanId).Sum(resource => resource.Errors?.Length ?? 0);

        /// <summary>The account references of the owners and entries of the scan's ACLs, per entry point.</summary>
        public Dictionary<int, AccountReferenceData[]> QueryResourceScanAccountReferences(int scanId) =>
            resources(scanId).Where(resource => resource.Acl != null).GroupBy(resource => resource.SystemEntryPointId).ToDictionary(group => group.Key, group => group
                .SelectMany(resource => (resource.Acl.Aces ?? new AccessControlListEntryData[0]).Select(ace => ace.AccountReference).Append(resource.Acl.OwnerAccountReference))
                .Where(reference => reference != null).GroupBy(reference => (reference.Id?.ToLowerInvariant(), reference.Type, reference.ClaimId)).Select(references => references.First()).ToArray());

        /// <summary>Each matching ACL once, with the ACL of the resource's parent when asked for (then once per parent ACL).</summary>
        public bool QueryAccessControlLists(int scanId, bool retrieveParentAcl, QueryData query, Guid queryId)
        {
            Dictionary<int, AccessControlListData> acls;
            Dictionary<int, ResourceCollectionData.IndexedResourceData> indexed;
            lock (access)
            {
                var collection = find(scanId)?.Resources ?? new ResourceCollectionData();
                acls = collection.GetAccessControlLists();
                indexed = collection.GetAllIndexedResources().ToDictionary(entry => entry.Key, entry => entry.Value);
            }
            var results = indexed.Values.Where(resource => resource.AclId > 0 && InMemoryQuery.Matches(new InMemoryIndexedAccessControlListQueryProcessor(resource.AclId, acls[resource.AclId]), query))
                .Select(resource => (resource.AclId, ParentAclId: retrieveParentAcl && indexed.TryGetValue(resource.Resource.ParentResourceId, out var parent) ? parent.AclId : 0, resource.Resource.ParentResourceId))
                .GroupBy(result => (result.AclId, result.ParentAclId)).Select(group => group.First())
                .Select(result => new AccessControlListQueryResultData
                {
                    ChildAclId = result.AclId, ChildAcl = acls[result.AclId], ParentId = result.ParentResourceId,
                    ParentAclId = result.ParentAclId, ParentAcl = result.ParentAclId > 0 ? acls[result.ParentAclId] : null
                }).ToArray();
            return ServiceManager.SendStorageQueryResults(queryId, results);
        }

        public int GetResourceScanAclIdCount(int scanId) => GetResourceScanAclIds(scanId).Length;

        public int[] GetResourceScanAclIds(int scanId, int firstIndex = 0, int count = int.MaxValue)
        {
            lock (access)
                return (find(scanId)?.Resources.GetAclIds() ?? new int[0]).OrderBy(aclId => aclId).Skip(firstIndex).Take(count).ToArray();
        }

        /// <summary>
        /// The resources below the roots (at most maxLevel deeper) whose ACL has entries of the account (direct), of the groups it is a
        /// member of at its read time, or of the common account references (with the "Domain Users" group of the domains of its SIDs
        /// when asked for), each with those entries; only resources with ACL flags of their own when asked for. Ordered by scan and
        /// resource id and paged.
        /// </summary>
        public bool QueryAccountAccessibleResources(AccountData account, AccountReferenceData[] commonAccountReferences, bool useDomainUsers, bool onlyChangedAclResources,
            ResourceData[] rootResources, int maxLevel, int firstIndex, int count, Guid queryId)
        {
            var accounts = accountStorage.AccountsAt(account.ReadTime);
            var member = accounts.FirstOrDefault(known => known.Id == account.Id) ?? account;
            AccountData holderOf(AccountReferenceData reference) => accounts.FirstOrDefault(known => known.AccountReferences.Any(own => matches(own, reference))) ?? new AccountData { AccountReferences = new[] { reference } };
            var domainUsers = useDomainUsers ? member.AccountReferences.Where(reference => reference.Type == AccountReferenceTypes.SidType && reference.Id.LastIndexOf('-') > 0)
                .Select(reference => (reference.Id.Substring(0, reference.Id.LastIndexOf('-')) + "-513").ToAccountReference(AccountReferenceTypes.SidType)) : new AccountReferenceData[0];
            var holders = new[] { (Account: member, IsDirect: true, IsCommon: false) }
                .Concat(member.MemberOfRelations.Select(relation => (Account: accounts.FirstOrDefault(group => group.Id == relation.RelatedAccountId), relation.IsDirect, IsCommon: false)).Where(holder => holder.Account != null))
                .Concat(commonAccountReferences.Concat(domainUsers).Select(reference => (Account: holderOf(reference), IsDirect: false, IsCommon: true))).ToArray();
            var results = rootResources.SelectMany(root => resources(root.ScanId).Where(resource => resource.LeftBower >= root.LeftBower && resource.RightBower <= root.RightBower
                    && resource.Depth <= root.Depth + (long)maxLevel && resource.Acl?.Aces != null && (!onlyChangedAclResources || resource.AclFlags != 0)))
                .GroupBy(resource => (resource.ScanId, resource.ResourceId)).Select(group => group.First()).OrderBy(resource => resource.ScanId).ThenBy(resource => resource.ResourceId)
                .Select(resource => new AccountAccessibleResourceData
                {
                    ResourceScanId = resource.ScanId, ResourceId = resource.ResourceId, ResourceTechnologyId = resource.TechnologyId, ResourceType = resource.ObjectType, ResourceName = resource.Name,
                    ResourceUri = resource.Uri, ResourceAclFlags = resource.AclFlags,
                    AccountAces = resource.Acl.Aces.SelectMany(ace => holders.Where(holder => holder.Account.AccountReferences.Any(reference => matches(reference, ace.AccountReference)))
                        .Select(holder => new AccountAccessibleAceData { AccountId = holder.Account.Id, AccountName = holder.Account.Name, IsDirect = holder.IsDirect, IsCommon = holder.IsCommon, Ace = ace }).Take(1)).ToArray()
                }).Where(result => result.AccountAces.Length > 0);
            return ServiceManager.SendStorageQueryResults(queryId, results.Skip(firstIndex).Take(count).ToArray());
        }

        private static bool matches(AccountReferenceData a, AccountReferenceData b) => b != null && a.Type == b.Type && string.Equals(a.Id, b.Id, StringComparison.OrdinalIgnoreCase);

        private Scan find(int scanId) => scans.TryGetValue(scanId, out var found) ? found : null;

        private Scan scan(int scanId) => find(scanId) ?? throw new KeyNotFoundException($"Scan {scanId} does not exist.");

        private int addScanTaskCount(int scanId, int siteId, int systemEntryPointId, int difference)
        {
            lock (access)
            {
                var counts = scan(scanId).TaskCounts;
                return counts[(siteId, systemEntryPointId)] = (counts.TryGetValue((siteId, systemEntryPointId), out var count) ? count : 0) + difference;
            }
        }

        private IEnumerable<int> available(int scanId, int siteId, int systemEntryPointId, int minDequeueSeconds)
        {
            var availableBefore = currentTime.GetCurrentUtcTime().AddSeconds(-minDequeueSeconds);
            var unprocessed = find(scanId)?.Unprocessed;
            return Enumerable.Range(0, unprocessed?.Count ?? 0).Where(index => unprocessed[index].SystemEntryPointId == systemEntryPointId
                && unprocessed[index].Resource.SiteId == siteId && unprocessed[index].DequeueTime <= availableBefore);
        }

        private ScanInformationData information(Scan scan)
        {
            var result = Copy(scan.Information);
            result.ScanClaims = scan.Resources.GetAllIndexedResources().Values.GroupBy(indexed => (indexed.Resource.ClaimId, indexed.Resource.TechnologyId))
                .Select(group => new ScanClaimData { ClaimId = group.Key.ClaimId, TechnologyId = group.Key.TechnologyId, ObjectTypes = group.Aggregate(0, (types, indexed) => types | indexed.Resource.ObjectType) }).ToArray();
            return result;
        }

        private ResourceData[] resources(int scanId)
        {
            lock (access)
                return find(scanId)?.Resources.GetResources() ?? new ResourceData[0];
        }

        private IEnumerable<ResourceData> matching(int scanId, QueryData query)
        {
            ResourceCollectionData collection;
            lock (access)
                collection = find(scanId)?.Resources ?? new ResourceCollectionData();
            return collection.GetResources().Where(resource => InMemoryQuery.Matches(new InMemoryResourceQueryProcessor(collection, resource), query));
        }

        private static StorageQueryData childrenQuery(int parentResourceId, StorageQueryData query)
        {
            var parentQuery = new QueryData { Operation = QueryData.ValueEqualOperation, Name = "ResourceParentId", Value = parentResourceId.ToString() };
            return new StorageQueryData { Query = query.Query == null ? parentQuery : new QueryData { Operation = QueryData.AndOperation, FirstOperand = parentQuery, SecondOperand = query.Query }, Sorting = query.Sorting, Paging = query.Paging };
        }

        /// <summary>The roots of the scans started in the time range, newest scan first, each URI once.</summary>
        private ResourceData[] rootResources(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query) =>
            GetAllAvailableResourceScans().Where(scan => scan.StartTime >= oldestScanTime && scan.StartTime <= newestScanTime).OrderByDescending(scan => scan.StartTime)
                .SelectMany(scan => ReadRootResources(scan.ScanId)).Where(resource => InMemoryQuery.Matches(new InMemoryResourceQueryProcessor(null, resource), query.Query))
                .GroupBy(resource => resource.Uri).Select(group => group.First()).ToArray();

        /// <summary>
        /// The original resources but those rescanned, with the rescanned ones. A rescanned resource takes the id and parent of
        /// the original one it replaces (a rescanned root has no parent in its own scan), a new one the next free id.
        /// </summary>
        private static ResourceCollectionData replace(ResourceCollectionData original, ResourceCollectionData rescanned)
        {
            var originals = original.GetResources().ToDictionary(resource => (resource.SystemEntryPointId, resource.Uri));
            var nextId = originals.Values.Select(resource => resource.ResourceId).DefaultIfEmpty().Max();
            var newResources = rescanned.GetResources();
            var ids = newResources.ToDictionary(resource => resource.ResourceId, resource => originals.TryGetValue((resource.SystemEntryPointId, resource.Uri), out var replaced) ? replaced.ResourceId : ++nextId);
            var result = new ResourceCollectionData();
            foreach (var resource in newResources)
            {
                resource.ParentResourceId = originals.TryGetValue((resource.SystemEntryPointId, resource.Uri), out var replaced) ? replaced.ParentResourceId
                    : ids.TryGetValue(resource.ParentResourceId, out var parentId) ? parentId : resource.ParentResourceId;
                resource.ResourceId = ids[resource.ResourceId];
                result.AddResource(resource);
            }
            // An original resource whose URI was added above is skipped.
            foreach (var resource in originals.Values)
                result.AddResource(resource);
            return result;
        }

        /// <summary>Numbers the tree by URI order (nested set) and sets the children flags and children ACL flags.</summary>
        private static void calculateTree(ResourceCollectionData collection)
        {
            var indexed = collection.GetAllIndexedResources();
            var children = indexed.Values.Select(entry => entry.Resource).ToLookup(resource => indexed.ContainsKey(resource.ParentResourceId) ? resource.ParentResourceId : 0);
            long bower = 0;
            long number(ResourceData resource)
            {
                resource.LeftBower = ++bower;
                resource.ChildrenAclFlags = 0;
                foreach (var child in children[resource.ResourceId].OrderBy(child => child.Uri, StringComparer.Ordinal))
                    resource.ChildrenAclFlags |= child.AclFlags | number(child);
                resource.HasChildren = children[resource.ResourceId].Any();
                resource.HasContainerChildren = children[resource.ResourceId].Any(child => child.ObjectType.IsTypeOf(ContainerType));
                resource.HasDocumentChildren = children[resource.ResourceId].Any(child => child.ObjectType.IsTypeOf(DocumentType));
                resource.RightBower = ++bower;
                return resource.ChildrenAclFlags;
            }
            foreach (var root in children[0].OrderBy(root => root.Uri, StringComparer.Ordinal))
                number(root);
        }
    }
}
