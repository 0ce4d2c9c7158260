/*
 * Follows one file share scan through the technology storages reached over the bus. A system and
 * entry point are added and a scan is created. Its queue of unprocessed resources is filled and
 * drained, and a written resource collection becomes readable only after the scan closes. The
 * stored tree is then queried by name with sorting and paging, and resolved for a user who reaches
 * a file through group membership. Finally, a rescan of a single file patches the tree while
 * keeping the original root.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.scan;
using Xunit;

namespace Backend.Tests.pStub
{
    [Collection(nameof(StorageServer))]
    public class TechnologyStorageTests : IDisposable
    {
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "store-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void ScanStoresItsResourcesWhenClosedAndAQueryFiltersAndPagesThem()
        {
            var server = StorageServer.Run(folder);
            var client = StorageServer.Client(folder, references => references
                .RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage")
                .RegisterExternalFeatureReference<IResourceScanStorage>("welvanix.resource.scanStorage")
                .RegisterExternalFeatureReference<IResourceStorage>("welvanix.resource.storage")
                .RegisterExternalFeatureReference<IAccountStorage>("welvanix.analyzer.accountWriteStorage"));
            var systems = client.GetFeature<ISystemStorage>();
            var scans = client.GetFeature<IResourceScanStorage>();
            var resources = client.GetFeature<IResourceStorage>();
            var accounts = client.GetFeature<IAccountStorage>();

            var system = systems.AddSystem("fs1", @"\\fs1");
            var entryPoint = systems.AddSystemEntryPoint(new SystemEntryPointData { SystemId = system.Id, TechnologyId = 2, Uri = @"\\fs1\share", ScanConfiguration = new ScanConfigurationData() });
            Assert.Equal(@"\\fs1\share", Assert.Single(systems.GetSystemSystemEntryPoints(system.Id)).Uri);
            // Every later call uses the returned scan id; the rescan below passes it where this
            // call passes 0.
            var scanId = scans.CreateScan(1, 0, DateTime.UtcNow, new[] { new RelativeSystemEntryPointData { SystemEntryPointId = entryPoint.Id } }, 0);

            scans.EnqueueUnprocessedScanResources(scanId, entryPoint.Id, new[] { new ScanResourceData { Uri = entryPoint.Uri } });
            // A dequeued resource is no longer counted as unprocessed; it is then deleted by its
            // id.
            var queued = Assert.Single(scans.DequeueUnprocessedScanResources(scanId, 0, entryPoint.Id, 10, 120));
            Assert.Equal(0, scans.GetUnprocessedScanResourceCount(scanId, 0, entryPoint.Id, 120));
            scans.DeleteUnprocessedScanResources(scanId, 0, entryPoint.Id, new[] { queued.Id });

            var collection = new ResourceCollectionData();
            // Builds a resource of this scan: a top-level one (parentId 0) takes the share's URI,
            // and any other takes the share URI plus a backslash and its name.
            ResourceData resource(int id, int parentId, string name, int type) => new ResourceData { ResourceId = id, ParentResourceId = parentId, Name = name, Uri = @"\\fs1\share" + (parentId > 0 ? @"\" + name : ""), ObjectType = type, SystemEntryPointId = entryPoint.Id, ScanId = scanId, TechnologyId = 2 };
            var granted = resource(3, 1, "b.txt", ObjectTypes.File);
            (granted.Acl, granted.AclFlags) = (new AccessControlListData { TechnologyId = 2, Aces = new[] { new AccessControlListEntryData { AccountReference = "S-1-5-21-9-1001".ToAccountReference(1), Rights = "Read" } } }, 1);
            collection.AddResources(new[] { resource(1, 0, "share", ObjectTypes.FileSystemDirectory), resource(2, 1, "a.txt", ObjectTypes.File), granted, resource(4, 1, "c.doc", ObjectTypes.File) });
            var writerId = Guid.NewGuid();
            scans.WriteResources(scanId, writerId, collection);
            scans.FinishWriterResourceCollections(scanId, writerId);
            // Written and finished resources stay invisible until CloseScan, which returns 4, the
            // count of written resources.
            Assert.Equal(0, resources.GetResourceCount(scanId));
            Assert.Equal(4, scans.CloseScan(Guid.Empty, null, scanId, 0, 1));

            var root = Assert.Single(resources.ReadRootResources(scanId));
            // Four resources take bower values 1 to 8, two each, so the root's pair spans the
            // whole tree.
            Assert.Equal((1L, 8L, true, true), (root.LeftBower, root.RightBower, root.HasContainerChildren, root.HasChildren));
            var query = new StorageQueryData
            {
                Query = new QueryData { Operation = QueryData.ValueEndsWithOperation, Name = "ResourceUri", Value = ".txt" },
                Sorting = new SortQueryResultData { Name = "ResourceName", Direction = 1 },
                Paging = new QueryResultPagingData { StartIndex = 1, Count = 5 }
            };
            // Two resources end in .txt, and the count ignores paging. Sorting by name with
            // Direction 1 gives b.txt then a.txt, as the next assertion shows, and StartIndex 1
            // skips b.txt.
            Assert.Equal(2, resources.GetQueryResourceCount(scanId, query));
            Assert.Equal(new[] { "a.txt" }, client.ReceiveQueryStorageData<ResourceData>(queryId => resources.QueryResources(scanId, 255, query, queryId)).Select(found => found.Name));
            Assert.Empty(resources.ReadResources(scanId + 1, new[] { 1 }));

            // A user reaches b.txt through the group it is a member of.
            var readTime = DateTime.UtcNow;
            var userReference = "S-1-5-21-9-1000".ToAccountReference(1);
            var userId = accounts.AddAccounts(readTime, new[] { new AccountData { Name = "anna", AccountReferences = new[] { userReference } }, new AccountData { Name = "staff", AccountReferences = new[] { "S-1-5-21-9-1001".ToAccountReference(1) } } })[0];
            var historyIds = accounts.GetAccountHistoryIds(readTime, new[] { userReference, "S-1-5-21-9-1001".ToAccountReference(1) });
            // Makes the group's history entry a direct, level-1 relation of the user's.
            accounts.SetRelations(readTime, new Dictionary<long, AccountHistoryRelationData[]> { [historyIds[0]] = new[] { new AccountHistoryRelationData { RelatedAccountHistoryId = historyIds[1], IsDirect = true, Level = 1 } } });
            var accessible = Assert.Single(client.ReceiveQueryStorageData<AccountAccessibleResourceData>(queryId => resources.QueryAccountAccessibleResources(new AccountData { Id = userId, ReadTime = readTime },
                new AccountReferenceData[0], false, true, resources.ReadRootResources(scanId), 5, 0, 10, queryId)));
            // The file is reported with the group, not the user, as the account holding the ACE,
            // and the ACE is marked direct.
            Assert.Equal(("b.txt", "staff", true), (accessible.ResourceName, Assert.Single(accessible.AccountAces).AccountName, accessible.AccountAces[0].IsDirect));
            // Incrementing the task count of an unknown scan throws KeyNotFoundException with
            // exactly this message.
            Assert.Equal($"Scan {scanId + 1} does not exist.", Assert.Throws<KeyNotFoundException>(() => scans.IncrementScanTaskCount(scanId + 1, 0, entryPoint.Id)).Message);
            // A rescan of b.txt, numbered from 1 in its own scan, replaces it in the original scan, which keeps its root.
            var rescanId = scans.CreateScan(1, 2, DateTime.UtcNow, new[] { new RelativeSystemEntryPointData { SystemEntryPointId = entryPoint.Id, RelativeUri = "b.txt", RootResourceId = 3 } }, scanId);
            var rescan = new ResourceCollectionData();
            rescan.AddResource(new ResourceData { ResourceId = 1, Uri = granted.Uri, Name = "b.txt", ObjectType = ObjectTypes.File, SystemEntryPointId = entryPoint.Id, ScanId = rescanId, TechnologyId = 2 });
            scans.WriteResources(rescanId, writerId, rescan);
            scans.FinishWriterResourceCollections(rescanId, writerId);
            // Closing with the original scan id as the fourth argument merges the rescan into it.
            scans.CloseScan(Guid.Empty, null, rescanId, scanId, 1);
            Assert.Equal(@"\\fs1\share", Assert.Single(resources.ReadRootResources(scanId)).Uri);
            // After the merge, b.txt keeps its id 3 and parent 1 in the original scan, though the
            // rescan wrote it as resource 1 with no parent.
            Assert.Equal((granted.Uri, 1), resources.ReadResources(scanId, new[] { 3 }).Select(found => (found.Uri, found.ParentResourceId)).Single());
            client.RunServices(RunLevel.Terminate);
            server.RunServices(RunLevel.Terminate);
        }
    }
}
