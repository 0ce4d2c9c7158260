/*
 * Runs a resource scan as a pool of background threads that share one ResourceScanContext: each
 * thread opens its own resource connection, takes scan items from an in-memory queue, scans them,
 * and refills the queue from resource scan storage once it runs empty. Scanned resources collect
 * in a shared batch under a lock and are written when the batch grows too large, grows too old or
 * holds too many resources. After a write, the storage entries for the written URIs are marked
 * finished and deleted in groups. Each thread ends when the queue stays empty or a stop condition
 * is signalled, and the last thread to end sets scanFinished. Claim ids for resources and ACL
 * accounts are found or created through the claim cache.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.security;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.technology;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed partial class ResourceScanTaskExecutorService : TaskExecutorService<ResourceScanTaskParameter, ResourceScanTaskResult>
    {
        //
        // CONSTANTS
        //

        private const int MaxCollectionByteCount = 16777216;
        private const int DeleteIntervalSeconds = 20;
        private const int MaxDequeuedIntervalSeconds = 100;
        /// <summary>
        /// Finished unprocessed-scan ids are buffered and deleted in one storage call only once the
        /// buffer holds more than this many, so with 50 the 51st id triggers the delete of all 51.
        /// </summary>
        private const int MaxDequeuedResourceDeleteCount = 50;
        private readonly ConcurrentDictionary<string, Regex> regexCache = new ConcurrentDictionary<string, Regex>();

        //
        // CONSTRUCTION
        //

        public ResourceScanTaskExecutorService()
        {
        }

        //
        // PROPERTIES
        //

        public override string TaskTypeId => "welvanix.scanner.resource";

        //
        // PRIVATE
        //

        private sealed partial class ResourceScanContext : IDisposable
        {
            public readonly ServiceManager serviceManager;
            public readonly ITechnologyConnector technologyConnector;
            public readonly long taskId;
            public readonly ResourceScanTaskParameter parameter;
            public readonly IClaimCache claimCache;
            /// <summary>
            /// Default of 500 that the constructor replaces with the configured value, clamped to
            /// 100..5000.
            /// </summary>
            public readonly int maxWriteResourcesCount = 500;  // Save every x resources
            public readonly Guid writerId;

            public string lastScannedUri;
                
            /// <summary>
            /// Both dequeue counts are defaults that the constructor replaces with configured
            /// values; only dequeueNextResourcesCount is used when the queue is refilled in
            /// scanResources.
            /// </summary>
            public readonly int dequeueInitialResourcesCount = 10;            
            public readonly int dequeueNextResourcesCount = 25;

            /// <summary>
            /// Guards the resource batch, the scan counters, lastScannedUri and the creation of
            /// parent resources, so resources added from different scan threads go into one
            /// consistent batch.
            /// </summary>
            public readonly object dataAccess = new object();
            public readonly object deleteUnprocessedScanResourcesAccess = new object();
            /// <summary>
            /// Ids of storage entries whose resources are handled; the list itself serves as the
            /// lock object in finishUnprocessedScanResource.
            /// </summary>
            public readonly List<long> finishedUnprocessedScanResourceIds = new List<long>();

            public readonly IAccountReferenceResolver accountReferenceResolver;
            public readonly ICurrentTime currentTime;

            public readonly ResourceCollectionData resources = new ResourceCollectionData(false);

            /// <summary>
            /// Items taken from storage, keyed by Uri, so that writing a resource with that Uri can
            /// find the storage id and mark it finished.
            /// </summary>
            public readonly ConcurrentDictionary<string,ScanResourceData> dequeuedUnprocessedScanResources = new ConcurrentDictionary<string,ScanResourceData>();
            /// <summary>
            /// Parent resources keyed by parent Uri, so each parent is scanned at most once per
            /// context however many children refer to it.
            /// </summary>
            public readonly ConcurrentDictionary<string, ResourceData> parentResources = new ConcurrentDictionary<string, ResourceData>();
            public readonly ConcurrentQueue<ScanResourceData> waitingUnprocessedScanResources = new ConcurrentQueue<ScanResourceData>();
            public readonly ConcurrentDictionary<string,MessageData[]> uriErrors = new ConcurrentDictionary<string, MessageData[]>();
            public readonly ConcurrentDictionary<string, MessageData[]> uriWarnings = new ConcurrentDictionary<string, MessageData[]>();

            public readonly object threadsAccess = new object();
            /// <summary>
            /// Number of running scan threads; changed with Interlocked under threadsAccess and
            /// read by scanResources to decide whether more threads are needed.
            /// </summary>
            public long activeThreadCount = 0;

            /// <summary>
            /// Starts signalled, so the first wait on it returns at once.
            /// </summary>
            public readonly AutoResetEvent newScanResourceAvailable = new AutoResetEvent(true);
            /// <summary>
            /// Set by the last scan thread to end, in the finally block of scanResources.
            /// </summary>
            public readonly ManualResetEvent scanFinished = new ManualResetEvent(false);
            public readonly ManualResetEvent stopScan = new ManualResetEvent(false);

            /// <summary>
            /// Time after which the next added resource forces the batch to be written.
            /// </summary>
            public DateTime nextSaveTime;
            public int taskScannedResourceCount = 0;
            public long totalScannedResourceCount = 0;

            public IDisposable resourceConnection;

            /// <summary>
            /// Fixed order: stopScan, newScanResourceAvailable, cancelEvent,
            /// notLongerAliveTaskEvent, terminateTaskEngineEvent; CanSaveScanResults and
            /// scanResources read handles by these indexes.
            /// </summary>
            public readonly WaitHandle[] waitHandles;

            public readonly IWellKnownAccountDetector wellKnownAccountDetector;

            /// <summary>
            /// Pulls the shared features from the service manager, builds the wait handle array and
            /// overrides the field defaults with configured values, so readonly initializers hold
            /// only when no configuration value applies.
            /// </summary>
            public ResourceScanContext(ServiceManager serviceManager, ITechnologyConnector technologyConnector, long taskId, ResourceScanTaskParameter parameter, ManualResetEvent cancelEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
            {
                var configuration = serviceManager.GetFeature<IApplicationConfiguration>(logWarningOnNotExisting: false);

                this.serviceManager = serviceManager;
                this.technologyConnector = technologyConnector;
                this.taskId = taskId;
                this.parameter = parameter;
                this.claimCache = serviceManager.GetFeature<IClaimCache>(logWarningOnNotExisting: false);
                this.accountReferenceResolver = serviceManager.GetFeature<IAccountReferenceResolver>(logWarningOnNotExisting: false);
                this.wellKnownAccountDetector = serviceManager.GetFeature<IWellKnownAccountDetector>(logWarningOnNotExisting: false);
                this.currentTime = serviceManager.GetFeature<ICurrentTime>(logWarningOnNotExisting: false);

                this.waitHandles = new WaitHandle[] { stopScan, newScanResourceAvailable, cancelEvent, notLongerAliveTaskEvent, terminateTaskEngineEvent };

                // Staggers the first write: with a tick count ending in 456 the first save falls
                // 2.456 seconds after start.
                nextSaveTime = currentTime.GetCurrentUtcTime().AddSeconds(2).AddMilliseconds(Environment.TickCount % 1000);
                // Identifies this context's writes; writeResources passes it to storage as the
                // task id.
                this.writerId = Guid.NewGuid();

                // Lower bound is MaxDequeuedIntervalSeconds, 100, and upper bound 5000, so a
                // configured 50 becomes 100.
                maxWriteResourcesCount = configuration.GetValue("scanner.maxWriteResourcesCount", maxWriteResourcesCount, minValue: MaxDequeuedIntervalSeconds, maxValue: 5000);
                // Bounded to 2..100 through MaxDequeuedIntervalSeconds.
                dequeueInitialResourcesCount = configuration.GetValue("scanner.dequeueInitialResourcesCount", dequeueInitialResourcesCount, minValue: 2, maxValue: MaxDequeuedIntervalSeconds);
                dequeueNextResourcesCount = configuration.GetValue("scanner.dequeueNextResourcesCount", dequeueNextResourcesCount, minValue: 2, maxValue: 200);
            }

            /// <summary>
            /// Releases only the three events this context created; the cancel, alive and terminate
            /// events in waitHandles come from the caller and stay open.
            /// </summary>
            public void Dispose()
            {
                newScanResourceAvailable.Dispose();
                scanFinished.Dispose();
                stopScan.Dispose();
            }

            /// <summary>
            /// Polls the cancel event and the not-longer-alive event with a zero timeout, so it
            /// never blocks; either one being set forbids saving results.
            /// </summary>
            public bool CanSaveScanResults()
            {
                var terminateScanExecution = waitHandles[2]?.WaitOne(millisecondsTimeout: 0) ?? false;
                var terminateTask = waitHandles[3]?.WaitOne(millisecondsTimeout: 0) ?? false;

                return (!terminateScanExecution && !terminateTask);
            }
        }

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.threads.IThreadCreator threadCreator;

        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage;

        [InjectedService(RunLevel.Startup)]
        private ICredentialStorage credentialStorage;

        [InjectedService(RunLevel.Startup)]
        private IResourceScanStorage resourceScanStorage;

        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;

        [InjectedService(RunLevel.Load)]
        private IUniqueIdProvider uniqueIdProvider;

        [InjectedService(RunLevel.Load)]
        private IClaimCache claimCache;

        [InjectedService(RunLevel.Startup)]
        private ITechnologyStorage technologyStorage;

        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)]
        private IGarbageCollector garbageCollector;

        /// <summary>
        /// Makes sure a scan item has its parent resource before queueing it, because
        /// processResourceAnalyzers reads the parent's object type and ACL to calculate the item's
        /// ACL flags.
        /// </summary>
        private void enqueueScanResource(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            if((scanResource.ParentResource == null)&&(!string.IsNullOrEmpty(scanResource.ParentUri)))
            {
                lock (resourceScanContext.dataAccess)
                {
                    // Builds a folder item one level up, e.g. a child at depth 3 gives a parent at
                    // depth 2, carrying over the child's claim id and the entry point's site.
                    var parentScanResource = new ScanResourceData
                    {
                        Uri = scanResource.ParentUri,
                        SiteId = parameter.EntryPoint.SiteId,
                        Depth = scanResource.Depth - 1,
                        ResourceId = scanResource.ParentResourceId,
                        IsFolder = true,
                        ClaimId = scanResource.ClaimId
                    };

                    // GetOrAdd runs inside dataAccess, so two threads asking for the same parent
                    // Uri do not both scan it; later children reuse the cached ResourceData.
                    scanResource.ParentResource = resourceScanContext.parentResources.GetOrAdd(scanResource.ParentUri, _ =>                        
                    {
                        debugScanner(resourceScanContext.taskId, "rescan parent resource");
                        resourceScanContext.technologyConnector.ResourceConnector.InitializeScanResource(resourceScanContext.serviceManager, resourceScanContext.resourceConnection, parentScanResource);

                        var parentResource = scanResourceProperties(resourceScanContext, parameter, parentScanResource, new ResourceData
                        {
                                TechnologyId = parameter.EntryPoint.TechnologyId,
                                SystemEntryPointId = parameter.EntryPoint.Id,
                                ClaimId = parentScanResource.ClaimId,
                                ScanId = parameter.ScanId,
                                ResourceId = scanResource.ParentResourceId,
                                Uri = scanResource.ParentUri,
                                Depth = scanResource.Depth - 1,
                        });

                        (parentScanResource.NativeObject as IDisposable)?.Dispose();
                        // The native object is disposed and cleared right after the properties are
                        // read, so cached parents keep no open handles.
                        parentScanResource.NativeObject = null;

                        return parentResource;
                    });
                }
            }

            resourceScanContext.waitingUnprocessedScanResources.Enqueue(scanResource);
        }

        /// <summary>
        /// A positive id is returned unchanged; otherwise a new id comes from the unique id
        /// provider under a key per scan id, narrowed to int and shifted by ResourceIdOffset.
        /// </summary>
        private int getNextResourceId(int resourceId, ResourceScanTaskParameter parameter)
        {
            if(resourceId > 0)
            {
                return resourceId;
            }
            resourceId = (int)uniqueIdProvider.GetNextId("welvanix.scan." + parameter.ScanId.ToString(), 10000) + parameter.ResourceIdOffset;
            return resourceId;
        }
        
        /// <summary>
        /// Starts threads until activeThreadCount reaches the configured maximum, with a floor of
        /// four; the count is incremented before each start so the loop ends even before the new
        /// threads begin running.
        /// </summary>
        private void startScanThreads(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter)
        {
            lock (resourceScanContext.threadsAccess)
            {
                var maxThreadCount = Math.Max(4,parameter.EntryPoint.ScanConfiguration.MaxTaskEngineThreadCount);

                while (Interlocked.Read(ref resourceScanContext.activeThreadCount) < maxThreadCount)
                {
                    Interlocked.Increment(ref resourceScanContext.activeThreadCount);
                    threadCreator.StartThread(() => scanResources(resourceScanContext, parameter), background: true, ThreadPriority.Normal, false, "Resource-Scanner");
                }
            }
        }

        /// <summary>
        /// Adds one resource and decides under dataAccess whether the batch must be written now: at
        /// 16 MiB of estimated size, once nextSaveTime has passed, or at maxWriteResourcesCount
        /// resources.
        /// </summary>
        private void addSingleResourceScanResult(ResourceData resource, ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter)
        {
            lock (resourceScanContext.dataAccess)
            {
                addResource(resource, resourceScanContext);

                var resourcesMustBeSaved = (resourceScanContext.resources.GetApproximatelyByteCount() >= MaxCollectionByteCount);

                if ( resourcesMustBeSaved || (resourceScanContext.currentTime.GetCurrentUtcTime() >= resourceScanContext.nextSaveTime) || (resourceScanContext.resources.GetResourceCount() >= resourceScanContext.maxWriteResourcesCount))
                {
                    writeResources(resourceScanContext.writerId, parameter, resourceScanContext);
                    // Warnings and errors are cleared together with the resources, since
                    // writeResources has already sent them as task messages for this batch.
                    resourceScanContext.resources.Clear();
                    resourceScanContext.uriWarnings.Clear();
                    resourceScanContext.uriErrors.Clear();

                    // The forced collection follows only a size-triggered write, the case where
                    // the batch grew to its largest.
                    if (resourcesMustBeSaved)
                    {
                        garbageCollector.Collect();
                    }
                }
            }
        }

        /// <summary>
        /// Resources without a Uri are dropped without being counted; every other resource raises
        /// taskScannedResourceCount even when canSaveResource turns it away.
        /// </summary>
        private void addResource(ResourceData resource, ResourceScanContext resourceScanContext)
        {
            if (string.IsNullOrEmpty(resource?.Uri))
                return;

            lock (resourceScanContext.dataAccess)
            {
                resourceScanContext.taskScannedResourceCount++; 
                resourceScanContext.lastScannedUri = resource.Uri ?? resourceScanContext.lastScannedUri;

                if (canSaveResource(resource, resourceScanContext))
                {
                    resourceScanContext.resources.AddResource(resource);

                    // Messages are kept per Uri, so a later resource with the same Uri replaces
                    // the earlier messages for it.
                    if(resource.Warnings?.Length > 0)
                    {
                        resourceScanContext.uriWarnings[resource.Uri] = resource.Warnings;
                    }

                    if (resource.Errors?.Length > 0)
                    {
                        resourceScanContext.uriErrors[resource.Uri] = resource.Errors;
                    }
                }
                else if (resourceScanContext.dequeuedUnprocessedScanResources.TryRemove(resource.Uri, out var dequeuedResource))
                {
                    // An unsaved resource never passes through writeResources, so its storage
                    // entry is finished here instead, or it would stay queued in storage.
                    finishUnprocessedScanResource(resourceScanContext, new[] { dequeuedResource.Id }, MaxDequeuedResourceDeleteCount);
                }
            }
        }

        /// <summary>
        /// Buffers handled ids and, once more than maxScanResourceIdCount pile up, takes a snapshot
        /// and clears the buffer inside the lock; the storage delete runs outside that lock under
        /// its own lock, so other threads can keep adding ids during the call.
        /// </summary>
        private void finishUnprocessedScanResource(ResourceScanContext resourceScanContext, long[] scanResourceIds, int maxScanResourceIdCount)
        {
            long[] idsToDelete = null;

            lock (resourceScanContext.finishedUnprocessedScanResourceIds)
            {
                resourceScanContext.finishedUnprocessedScanResourceIds.AddRange(scanResourceIds);

                if (resourceScanContext.finishedUnprocessedScanResourceIds.Count > maxScanResourceIdCount)
                {
                    idsToDelete = resourceScanContext.finishedUnprocessedScanResourceIds.ToArray();
                    resourceScanContext.finishedUnprocessedScanResourceIds.Clear();
                }
            }

            if ((idsToDelete != null) && (idsToDelete.Length > 0))
            {
                lock (resourceScanContext.deleteUnprocessedScanResourcesAccess)
                {
                    resourceScanStorage.DeleteUnprocessedScanResources(resourceScanContext.parameter.ScanId, resourceScanContext.parameter.EntryPoint.SiteId, resourceScanContext.parameter.EntryPoint.Id, idsToDelete);
                }
            }
        }

        /// <summary>
        /// Example with full storing depth 2 and differences depth 5: depth 1 is always saved,
        /// depth 4 only with nonzero AclFlags, warnings or errors, and depth 6 never.
        /// </summary>
        private bool canSaveResource(ResourceData resource, ResourceScanContext resourceScanContext)
        {
            if (resource.Depth <= resourceScanContext.parameter.EntryPoint.ScanConfiguration.MaxFullStoringDepth)
                return true;

            if (resource.Depth <= resourceScanContext.parameter.EntryPoint.ScanConfiguration.MaxDifferencesDepth)
            {
                if ((resource.AclFlags != 0)|| (resource.Warnings?.Length > 0) || (resource.Errors?.Length > 0))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Flattens the per-Uri messages into one array tagged with the Uri and the entry point's
        /// technology; two Uris with two and one messages give three task messages.
        /// </summary>
        private TaskPipelineTaskMessageData[] toTaskMessages(ResourceScanTaskParameter parameter, IDictionary<string, MessageData[]> uriMessages)
        {
            var res = uriMessages.
                Select(kvp => kvp.Value.Select(msg => new TaskPipelineTaskMessageData
                {
                    Message = msg,
                    RelatedObjectReference = kvp.Key,
                    RelatedObjectTechnologyId = parameter.EntryPoint.TechnologyId,
                    RelatedObjectType = 1 /* resource */
                })).
                Aggregate(new List<TaskPipelineTaskMessageData>(), (list, messages) =>
                {
                    list.AddRange(messages);
                    return list;
                }).ToArray();

            return res;
        }

        /// <summary>
        /// Body of each scan thread; it owns one resource connection for its whole life and loops
        /// until it is stopped or finds no more work.
        /// </summary>
        private void scanResources(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter)
        {
            try
            {
                using (resourceScanContext.technologyConnector.ResourceConnector.OpenResourceConnection(resourceScanContext.serviceManager, ResourceConnectionScope.Resources, parameter.EntryPoint.Uri, parameter.EntryPoint.CredentialId))
                {
                    debugScanner(resourceScanContext.taskId, "resource connection established");

                    while (true)
                    {
                        // WaitAny returns the lowest signalled index, so while stopScan at index 0
                        // is set the result is 0 and the thread leaves the loop.
                        if (resourceScanContext.stopScan.WaitOne(0))
                        {
                            var index = WaitHandle.WaitAny(resourceScanContext.waitHandles, 10);

                            if ((index != 1) && (index != WaitHandle.WaitTimeout))
                                break;
                        }
                         
                        // An empty queue ends this thread; scanFinished is set only when the last
                        // thread decrements the count.
                        if (!resourceScanContext.waitingUnprocessedScanResources.TryDequeue(out var nextScanResource))
                            break;

                        // Restarts threads when some have ended, for example after earlier threads
                        // found the queue empty before storage was refilled.
                        if (Interlocked.Read(ref resourceScanContext.activeThreadCount) < parameter.EntryPoint.ScanConfiguration.MaxTaskEngineThreadCount)
                        {
                            startScanThreads(resourceScanContext, parameter);
                        }

                        scanResource(resourceScanContext, parameter, nextScanResource);

                        // Locking the queue lets only one thread at a time check for emptiness and
                        // dequeue from storage, so two threads do not both fetch a batch for the
                        // same empty queue.
                        lock (resourceScanContext.waitingUnprocessedScanResources)
                        {
                            if (resourceScanContext.waitingUnprocessedScanResources.Count == 0)
                            {
                                 // The seconds value is at least 100 and grows with
                                 // MaxTaskExecutionSeconds.
                                 var moreScanResources = resourceScanStorage.DequeueUnprocessedScanResources(parameter.ScanId, parameter.EntryPoint.SiteId, parameter.EntryPoint.Id, resourceScanContext.dequeueNextResourcesCount, Math.Max(MaxDequeuedIntervalSeconds, parameter.MaxTaskExecutionSeconds)).ToArray();
                                // Records the fetched items by Uri before queueing them, so
                                // writeResources and addResource can map a written Uri back to its
                                // storage id.
                                resourceScanContext.dequeuedUnprocessedScanResources.AddValues(moreScanResources, sr => sr.Uri);
                                foreach (var moreScanResource in moreScanResources)
                                {
                                    enqueueScanResource(resourceScanContext, parameter, moreScanResource);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown; the finally block still lowers the thread
                // count so scanFinished can be set.
                LogError($"Failure during scan: {ex}");
            }
            finally
            {
                lock (resourceScanContext.threadsAccess)
                {
                    if (Interlocked.Decrement(ref resourceScanContext.activeThreadCount) == 0)
                    {
                        resourceScanContext.scanFinished.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Finds the claim for an item from the connector's claim account references: the first
        /// reference with a known claim wins, otherwise a claim is created from the first reference
        /// for the entry point's site, and in both cases every reference is then added to that
        /// claim; any exception gives 0.
        /// </summary>
        private int getResourceClaimId(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            try
            {
                var claimId = 0;

                debugScanner(resourceScanContext.taskId, "getting claim account references for " + scanResource.Uri);
                // References with an empty Id are dropped, and a null result from the connector
                // becomes an empty array, which leaves claimId at 0.
                var claimAccountReferences = resourceScanContext.technologyConnector.ConfigurationConnector.GetClaimAccountReferences(base.ServiceManager, parameter.EntryPoint, scanResource)?.Where(ar => !string.IsNullOrEmpty(ar.Id)).ToArray() ?? Array.Empty<AccountReferenceData>();
                debugScanner(resourceScanContext.taskId, $"{claimAccountReferences.Length} claim account references found for {scanResource.Uri}");

                if (claimAccountReferences.Length > 0)
                {
                    debugScanner(resourceScanContext.taskId, $"detecting claim id for {claimAccountReferences.Length} claim account references");

                    foreach (var claimAccountReference in claimAccountReferences)
                    {
                        debugScanner(resourceScanContext.taskId, "checking claim account reference " + JsonConvert.SerializeObject(claimAccountReference));
                        // Uses the service's injected claim cache, while
                        // setAclAccountReferenceClaimIds uses the one stored in the context.
                        claimId = claimCache.GetClaimId(claimAccountReference);
                        debugScanner(resourceScanContext.taskId, $"claim-id account reference {JsonConvert.SerializeObject(claimAccountReference)} = {claimId}");

                        if (claimId > 0) break;
                    }

                    if (claimId == 0)
                    {
                        debugScanner(resourceScanContext.taskId, $"add new claim");
                        claimId = claimCache.AddOrUpdateClaim(claimAccountReferences.First(), parameter.EntryPoint.SiteId);
                    }

                    debugScanner(resourceScanContext.taskId, $"update claim with {claimAccountReferences.Length} account references");

                    foreach (var claimAccountReference in claimAccountReferences)
                    {
                        claimCache.AddClaimAccountReference(claimId, claimAccountReference);
                    }
                }

                return claimId;
            }
            catch { return 0; }
        }

        private ResourceData processResourceAnalyzers(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            // Flags are calculated from the parent's object type and ACL, with 0 and null when no
            // parent is attached, and the item counts as a root when ParentResourceId is 0.
            resource.AclFlags = resourceScanContext.technologyConnector.AclConnector.CalculateAclFlags(scanResource.ParentResource?.ObjectType ?? 0, scanResource.ParentResource?.Acl, resource.ObjectType, resource.Acl, scanResource.ParentResourceId == 0, null);
            return resource;
        }

        /// <summary>
        /// Fills in claim ids on the ACL owner and on each ACE account reference in place; only SID
        /// references without a claim id are touched.
        /// </summary>
        private void setAclAccountReferenceClaimIds(ResourceScanContext resourceScanContext, ScanResourceData scanResource, AccessControlListData acl)
        {
            setAceAccountReferenceClaimId(acl.OwnerAccountReference);

            if (acl.Aces?.Length > 0)
            {
                foreach(var ace in acl.Aces)
                {
                    setAceAccountReferenceClaimId(ace.AccountReference);
                }
            }

            // Returns an existing claim id, else looks up the claim for the reference's claim
            // form, else resolves the account name and looks up by the part before the first
            // backslash, so a name of the form "X\Y" is looked up as "X"; any failure gives 0.
            int getClaimId(AccountReferenceData accountReference)
            {
                try
                {
                    if (accountReference.ClaimId != 0)
                        return accountReference.ClaimId;

                    var claimAccChcountReference = accountReference.ToClaimAccountReference(resourceScanContext.serviceManager);
                    if (claimAccChcountReference == null)
                        return 0;

                    var claimId = resourceScanContext.claimCache.GetClaimId(claimAccChcountReference);

                    if (claimId == 0)
                    {
                        try
                        {
                            var accountName = resourceScanContext.accountReferenceResolver.ResolveToName(accountReference)?.Name?.Split('\\').FirstOrDefault()?.ToAccountReference(AccountReferenceTypes.NameType);
                            claimId = (accountName != null) ? resourceScanContext.claimCache.GetClaimId(accountName) : 0;

                            // A hit through the name links the SID's claim reference to that
                            // claim, so the next lookup for this SID finds it directly.
                            if (claimId != 0)
                            {
                                resourceScanContext.claimCache.AddClaimAccountReference(claimId, claimAccChcountReference);
                            }
                        }
                        catch
                        {
                            return 0;
                        }
                    }

                    return claimId;
                }
                catch { return 0; }
            }

            void setAceAccountReferenceClaimId(AccountReferenceData accountReference)
            {
                if (accountReference is null) return;
                if (accountReference.Type != AccountReferenceTypes.SidType) return;
                if (accountReference.ClaimId != 0) return;

                // A well-known SID that is global keeps claim id 0; a non-global one whose Id is
                // shorter than 20 characters takes the scanned item's claim id, and a longer one
                // goes through the lookup.
                var wellknownSid = resourceScanContext.wellKnownAccountDetector.GetWellKnownSid(accountReference);
                if (wellknownSid != null)
                {
                    if (!wellknownSid.IsGlobal)
                    {
                        if (accountReference.Id.Length < DeleteIntervalSeconds)
                        {
                            accountReference.ClaimId = scanResource.ClaimId;
                        }
                        else
                        {
                            accountReference.ClaimId = getClaimId(accountReference);
                        }
                    }
                }
                else
                {
                    accountReference.ClaimId = getClaimId(accountReference);
                }
            }
        }

        /// <summary>
        /// Writes the current batch unless the task was cancelled or is no longer alive; on that
        /// early return the batch is not written, but the caller still clears it.
        /// </summary>
        private void writeResources(Guid taskId, ResourceScanTaskParameter parameter, ResourceScanContext resourceScanContext)
        {
            if (!resourceScanContext.CanSaveScanResults())
                return;

            resourceScanStorage.WriteResources(parameter.ScanId, taskId, resourceScanContext.resources);

            // Every written resource whose Uri came from storage is removed from the dequeued map
            // and its storage entry finished.
            foreach (var indexedResource in resourceScanContext.resources.GetAllIndexedResources().Values)
            {
                if (resourceScanContext.dequeuedUnprocessedScanResources.TryRemove(indexedResource.Resource.Uri, out var dequeuedResource))
                {
                    finishUnprocessedScanResource(resourceScanContext, new[] { dequeuedResource.Id }, MaxDequeuedResourceDeleteCount);
                }
            }

            // Holds the count of the batch just written, not a running total.
            resourceScanContext.totalScannedResourceCount = resourceScanContext.resources.GetResourceCount();
            // Pushes the next time-based save 5 to 8 seconds ahead, using the tick count to spread
            // writers.
            resourceScanContext.nextSaveTime = resourceScanContext.currentTime.GetCurrentUtcTime().AddSeconds(5).AddMilliseconds(Environment.TickCount % 3000);

            // Sends the batch's warnings and errors to the pipeline task before the caller clears
            // them.
            taskPipelineStorage.AddExecutingTaskMessages(parameter.PipelineId, parameter.PipelineTaskId, toTaskMessages(parameter, resourceScanContext.uriWarnings), toTaskMessages(parameter, resourceScanContext.uriErrors));
        }

        private void debugScanner(long taskId, string action)
        {
        }
    }
}
