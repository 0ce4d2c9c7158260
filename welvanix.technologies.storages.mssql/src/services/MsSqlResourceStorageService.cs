/*
 * Stores scanned resource data in SQL Server and reads it back. Scanners hand in compressed
 * ResourceCollectionData batches through WriteResources, and only CloseScan moves them into
 * normalized rows: account references, ACEs, ACLs, resources, properties and messages. CloseScan
 * then runs the close-scan scripts that compute the hierarchy and ACL flags and publish the scan.
 * Writes avoid resending known account references, ACEs and ACLs through hash-keyed id caches that
 * persist across batches and are emptied when a scan is closed or deleted. A fixed dictionary of
 * lock objects keeps calls that touch the same storage area from overlapping within this instance.
 * Query methods either return data directly or stream it in chunks of 100 into a QueueSenderStream
 * from a thread-pool work item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.database;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.storages.mssql.extensions;
using welvanix.core.storages.mssql.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.query;
using welvanix.technologies.storages.mssql.data;
using welvanix.technologies.storages.mssql.query;
using Newtonsoft.Json;

namespace welvanix.technologies.storages.mssql.services;

/// <summary>
/// Resource storage service for mssql
/// </summary>
public sealed class MsSqlResourceStorageService : MsSqlAccessCategoryBasedTechnologyStorageService, IResourceStorage, IResourceScanStorage
{

    #region Private fields

    /// <summary>
    /// Complete resource query result type
    /// </summary>
    private const int CompleteResultType = 1;

    /// <summary>
    /// Reference resource query result type
    /// </summary>
    private const int ReferenceResultType = 2;

    /// <summary>
    /// Resource part flag for access control lists
    /// </summary>
    private const int ResourcePartAcl = 1;

    /// <summary>
    /// Resource part flag for properties
    /// </summary>
    private const int ResourcePartProperties = 2;

    /// <summary>
    /// Resource part flag for messages
    /// </summary>
    private const int ResourcePartMessages = 4;

    /// <summary>
    /// Resource part flags for all resource parts
    /// </summary>
    private const int ResourcePartAll = 255;

    /// <summary>
    /// Message severity of errors
    /// </summary>
    private const int ErrorMessageSeverity = 0;

    /// <summary>
    /// Message severity of warnings
    /// </summary>
    private const int WarningMessageSeverity = 1;

    /// <summary>
    /// Access right category id of aces whose category has not been determined yet
    /// </summary>
    private const int UndeterminedAccessRightCategoryId = 0;

    /// <summary>
    /// Ascending sort direction
    /// </summary>
    private const int SortAscending = 0;

    /// <summary>
    /// Descending sort direction
    /// </summary>
    private const int SortDescending = 1;

    /// <summary>
    /// Query operation combining both operands
    /// </summary>
    private const int QueryOperationAnd = 4;

    /// <summary>
    /// Query operation filtering by the resource parent id
    /// </summary>
    private const int QueryOperationResourceParentId = 256;

    /// <summary>
    /// Query mode searching uris only
    /// </summary>
    private const int QueryModeUri = 1;

    /// <summary>
    /// Query mode searching uris and properties
    /// </summary>
    private const int QueryModeUriProperties = 3;

    /// <summary>
    /// Query mode searching the resource hierarchy
    /// </summary>
    private const int QueryModeHierarchy = 4;

    /// <summary>
    /// Query mode searching uris, properties, messages and hierarchies
    /// </summary>
    private const int QueryModeUriPropertiesMessagesHierarchies = 7;

    /// <summary>
    /// Resource scan flags that are not part of the query mode
    /// </summary>
    private const int ResourceScanFlagsAll = 0xC000;

    /// <summary>
    /// Access key for the scan resource collections
    /// </summary>
    private const string AccessScanResourceCollections = "AccessScanResourceCollections";

    /// <summary>
    /// Access key for the scan resources
    /// </summary>
    private const string AccessScanResources = "AccessScanResources";

    /// <summary>
    /// Access key for the scan messages
    /// </summary>
    private const string AccessScanMessages = "AccessScanMessages";

    /// <summary>
    /// Access key for the scan properties
    /// </summary>
    private const string AccessScanProperties = "AccessScanProperties";

    /// <summary>
    /// Access key for the scan unprocessed resources
    /// </summary>
    private const string AccessScanUnprocessedResources = "AccessScanUnprocessedResources";

    /// <summary>
    /// Storage access locks
    /// </summary>
    private readonly Dictionary<string, object> access = new()
    {
        { AccessScanResourceCollections, new object() },
        { AccessScanResources, new object() },
        { AccessScanMessages, new object() },
        { AccessScanProperties, new object() },
        { AccessScanUnprocessedResources, new object() },
    };

    /// <summary>
    /// Account reference key to reference id cache
    /// </summary>
    private readonly ConcurrentDictionary<string, int> accountReferenceKeyIdCache = new();

    /// <summary>
    /// Ace hash to ace id cache
    /// </summary>
    private readonly ConcurrentDictionary<string, int> aceHashIdCache = new();

    /// <summary>
    /// Acl hash to acl id cache
    /// </summary>
    private readonly ConcurrentDictionary<string, int> aclHashIdCache = new();

    /// <summary>
    /// Number of cache hits for account references
    /// </summary>
    private long accountReferenceCacheHits;

    /// <summary>
    /// Number of unique added account references
    /// </summary>
    private long accountReferences;

    /// <summary>
    /// Number of cache hits for aces
    /// </summary>
    private long aceCacheHits;

    /// <summary>
    /// Number of unique added aces
    /// </summary>
    private long aces;

    /// <summary>
    /// Number of cache hits for acls
    /// </summary>
    private long aclCacheHits;

    /// <summary>
    /// Number of unique added acls
    /// </summary>
    private long acls;

    /// <summary>
    /// Number of unique added resources
    /// </summary>
    private long resources;

    #endregion

    #region Injected services

    /// <summary>
    /// The unique id provider service instance that gets injected by the service manager
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IUniqueIdProvider uniqueIdProvider;

    /// <summary>
    /// The task pipeline storage service instance that gets injected by the service manager
    /// </summary>
    [InjectedService(RunLevel.Startup)]
    private ITaskPipelineStorage taskPipelineStorage;

    /// <summary>
    /// The system storage service instance that gets injected by the service manager
    /// </summary>
    [InjectedService(RunLevel.Startup)]
    private ISystemStorage systemStorage;

    /// <summary>
    /// The application configuration service instance that gets injected by the service manager
    /// </summary>
    [InjectedService(RunLevel.Load)]
    private IApplicationConfiguration applicationConfiguration;

    #endregion

    #region Service information

    /// <summary>
    /// The names of the interfaces represented by this service
    /// </summary>
    protected override string[] ServiceNames { get; } = ["welvanix.resource.storage", "welvanix.resource.scanStorage"];

    #endregion

    #region Service handling

    /// <summary>
    /// Activates the service
    /// </summary>
    protected override void Activate()
    {
        // The inherited activation runs first, and the cleanup below is queued only after it has
        // returned.
        base.Activate();

        // The removeUnusedResourceData cleanup is queued on the thread pool, so activation does
        // not wait for the script. The trailing false is only the state argument, which the lambda
        // discards.
        threadPool.QueueUserWorkItem(_ => RemoveUnusedResourceData(), false);
    }

    #endregion

    #region Internal methods

    /// <summary>
    /// Migrates scan resources
    /// </summary>
    private void importScanResources(Guid taskPipelineId, string taskId, int scanId)
    {
        // Status messages are sent only when both a task pipeline id and a non-empty task id are
        // given. With an empty Guid or task id the import runs without progress reporting.
        if (!taskPipelineId.Equals(Guid.Empty) && !string.IsNullOrEmpty(taskId))
        {
            // The first status message is sent with 0 as its parameter. The same message id is
            // sent again below with the running percentage.
            taskPipelineStorage?.SetExecutingTaskStatusMessage(taskPipelineId, taskId, 155.ToLanguageString(0));
        }

        int resourceCollectionCount;

        // The number of stored collections of this scan is read once up front. It serves only as
        // the denominator of the progress percentage and does not limit the loop.
        using (var resourceCollectionData = dataBaseCommandExecution.QueryCommand(
                   "technologies.getResourceCollectionCount",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            resourceCollectionCount = (int)resourceCollectionData.Tables[0].Rows[0][0];
        }

        LogDebug($"CloseScan: importing {resourceCollectionCount} resource collections");

        // The aggregate merges many small collections into one, so a single addResources call in
        // writeResources covers up to about 2000 resources instead of one call per stored
        // collection.
        var aggregate = new ResourceCollectionData(false);
        var importResourceCount = 0;

        // Start is called for every fetched page, but Start does nothing on a running stopwatch,
        // so only Restart after a status message resets the one-second interval.
        var stopwatch = new Stopwatch();

        // Holds the ids of the collections handed over in the previous page; they go out as @Ids
        // with the next request for up to 20 collections. The loop ends only when a request
        // returns no rows, so the script must stop returning collections whose ids it has been
        // given.
        var resourceCollectionIds = new List<long>();

        // Pages are requested until the script returns an empty first table. Apart from an
        // exception, that break is the only way out of the loop.
        while (true)
        {
            using (var resourceCollectionData = dataBaseCommandExecution.QueryCommand("technologies.getResourceCollections",
                       new Dictionary<string, object>
                           { { "@ScanId", scanId }, { "@Count", 20 }, { "@Ids", resourceCollectionIds.ToArray() } }))
            {
                // The request has already been built from the old ids, so the list is cleared here
                // and now collects the ids of the current page for the next request.
                resourceCollectionIds.Clear();

                stopwatch.Start();

                // An empty page ends the import. Nothing is left in the aggregate at this point,
                // because every page flushes its remainder before the next request is made.
                if (resourceCollectionData.Tables[0].Rows.Count == 0)
                {
                    break;
                }

                foreach (DataRow dataRow in resourceCollectionData.Tables[0].Rows)
                {
                    // Each row carries a collection that WriteResources serialized and compressed
                    // as UTF-8. It is decompressed and deserialized back into
                    // ResourceCollectionData before being merged.
                    var migrateCollection = objectSerializer.Deserialize<ResourceCollectionData>(
                        ((byte[])dataRow["_collection"]).Decompress(Encoding.UTF8));
                    resourceCollectionIds.Add((long)dataRow["_id"]);

                    // This counts collections, not resources, because it is compared with the
                    // collection count when computing the progress percentage.
                    importResourceCount++;

                    // The aggregate is written before the next collection is added if it already
                    // holds 2000 or more resources, or if both are non-empty and their first
                    // resources belong to different system entry points. Example: aggregate with
                    // 1500 resources of entry point 3 and a new collection of entry point 5 → the
                    // 1500 are written first, then the aggregate restarts with the entry point 5
                    // collection.
                    if (aggregate.GetResourceCount() >= 2000 || (aggregate.GetResourceCount() > 0 &&
                        migrateCollection.GetResourceCount() > 0 && aggregate.GetAllIndexedResources().Values.FirstOrDefault()
                                                                     ?.Resource.SystemEntryPointId !=
                        migrateCollection.GetAllIndexedResources().Values.FirstOrDefault()?.Resource.SystemEntryPointId))
                    {
                        // Flush intermediary aggregate
                        writeResources(scanId, aggregate);
                        // The same aggregate object is reused for the next batch. writeResources
                        // is synchronous and has finished with its contents by the time Clear
                        // runs.
                        aggregate.Clear();
                    }

                    // The collection is merged only after the flush check, so a collection that
                    // triggers a flush becomes the first content of the new batch.
                    aggregate.AddResourceCollection(migrateCollection);

                    // Progress is reported at most once per elapsed second of processing, and only
                    // when a pipeline task is attached.
                    if (!taskPipelineId.Equals(Guid.Empty) && !string.IsNullOrEmpty(taskId) &&
                        stopwatch.ElapsedMilliseconds >= 1000)
                    {
                        // The percentage uses integer division: after 37 of 120 collections, 37 *
                        // 100 / 120 gives 30.
                        taskPipelineStorage?.SetExecutingTaskStatusMessage(taskPipelineId, taskId,
                            155.ToLanguageString(importResourceCount * 100 / resourceCollectionCount));
                        // Restart resets the throttling interval so the next message comes at
                        // least one second later.
                        stopwatch.Restart();
                    }
                }

                // Flush aggregate
                if (aggregate.GetResourceCount() > 0)
                {
                    // Each page's remainder is written at the end of that page, so no batch spans
                    // two requests.
                    writeResources(scanId, aggregate);
                    // The cleared aggregate starts the next page empty, which keeps the
                    // 2000-resource threshold counting per batch.
                    aggregate.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Writes resources to the database
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - addResources
    /// </remarks>
    private void writeResources(int scanId, ResourceCollectionData resources)
    {
        #region Account References

        // Account references already in accountReferenceKeyIdCache are sent only as pairs of the
        // batch-local input id and the stored database id. This lets the script resolve them
        // without inserting them again.
        var existingAccountReferences = new List<InputExistingDataIdData>();
        // Account references not found in the cache become new rows, keyed by their batch-local id
        // and carrying a hash of their reference key.
        var accountReferenceData = new List<InputIdAccountReferenceData>();
        // Maps the batch-local id of each uncached account reference to its key. After the
        // database call, the ids it returns can then be stored in accountReferenceKeyIdCache under
        // the right key.
        var keyCache = new Dictionary<int, string>();
        foreach (var accountReference in resources.GetAllAccountReferences())
        {
            // Entries with a null value are skipped entirely and appear in neither the existing
            // list nor the new list.
            if (accountReference.Value != null)
            {
                // The same key both addresses the cache and, hashed, is sent to the database as
                // the reference's hash.
                var key = GetAccountReferenceKey(accountReference.Value);
                if (accountReferenceKeyIdCache.TryGetValue(key, out var id))
                {
                    existingAccountReferences.Add(new InputExistingDataIdData
                    {
                        DataId = id, InputId = accountReference.Key,
                    });
                }
                else
                {
                    keyCache[accountReference.Key] = key;

                    accountReferenceData.Add(new InputIdAccountReferenceData
                    {
                        Id = accountReference.Key,
                        Hash = hashing.GenerateHash(key),
                        Reference = accountReference.Value.Id,
                        Type = accountReference.Value.Type,
                        ClaimId = accountReference.Value.ClaimId,
                    });
                }
            }
        }

        #endregion

        #region Aces

        // ACEs follow the same split as account references: cached ones are sent as id pairs,
        // uncached ones as full rows.
        var existingAces = new List<InputExistingDataIdData>();
        var aceData = new List<InputAccessControlListEntryData>();
        var aceHashCache = new Dictionary<int, string>();
        // GetAllIndexedAces is called with true here and with false on the reading side. The shown
        // code does not reveal the difference, so leave that argument as it is.
        foreach (var ace in resources.GetAllIndexedAces(true))
        {
            // An ACE is identified by the base64 text of a hash over its serialized form. Two ACEs
            // that serialize identically therefore resolve to the same cached id once one of them
            // has been stored.
            var aceHash = Convert.ToBase64String(hashing.GenerateHash(objectSerializer.Serialize(ace.Value.Ace)));
            if (aceHashIdCache.TryGetValue(aceHash, out var id))
            {
                existingAces.Add(new InputExistingDataIdData
                {
                    DataId = id, InputId = ace.Key,
                });
            }
            else
            {
                // Only uncached ACEs are remembered with their hash, so the ids returned for them
                // can be cached after the call.
                aceHashCache[ace.Key] = aceHash;

                // The extended properties are serialized once and used twice: in the right hash
                // input and as the stored RightProperties.
                var extendedProperties =
                    objectSerializer.Serialize(ace.Value.Ace.ExtendedProperties);
                // The right hash input joins a fixed "0/0/" prefix, the access mask and the rights
                // text, plus the serialized properties only when there are any. Example: mask "5",
                // rights "Read", no properties → "0/0/5/Read".
                var rightHashInput = "0/0/" + ace.Value.Ace.AccessMask + "/" + ace.Value.Ace.Rights +
                                     (ace.Value.Ace.ExtendedProperties?.Count > 0 ? "/" + extendedProperties : string.Empty);

                aceData.Add(new InputAccessControlListEntryData
                {
                    Id = ace.Key,
                    AccountReferenceId = ace.Value.AccountReferenceId,
                    Type = ace.Value.Ace.AccessType,
                    Purpose = ace.Value.Ace.Purpose,
                    HierarchyFlags = ace.Value.Ace.HierarchyFlags,
                    IsInherited = ace.Value.Ace.IsInherited,
                    RightHash = hashing.GenerateHash(rightHashInput),
                    RightFlags = 0,
                    RightMask = long.TryParse(ace.Value.Ace.AccessMask, out var mask) ? mask : 0,
                    RightName = string.Empty,
                    RightText = ace.Value.Ace.Rights,
                    RightProperties = extendedProperties,
                });
            }
        }

        #endregion

        #region Acls

        // ACLs use the same cache split. In addition, new ACLs carry their ACE mapping rows.
        var existingAcls = new List<InputExistingDataIdData>();
        var aclData = new List<InputAccessControlListData>();
        var aclMappingData = new List<InputAccessControlListEntryMappingData>();
        var aclHashCache = new Dictionary<int, string>();
        foreach (var acl in resources.GetAllIndexedAcls())
        {
            // Null ACL entries are skipped and sent neither as existing nor as new.
            if (acl.Value != null)
            {
                // The ACL is identified by a hash of its JSON text. The raw hash bytes go to the
                // database and the base64 form serves as the cache key.
                var hash = hashing.GenerateHash(acl.Value.AclJson);
                var hashBase64 = Convert.ToBase64String(hash);
                if (aclHashIdCache.TryGetValue(hashBase64, out var id))
                {
                    existingAcls.Add(new InputExistingDataIdData
                    {
                        DataId = id, InputId = acl.Key,
                    });
                }
                else
                {
                    // Remembered so that the id returned for this new ACL can be cached under its
                    // hash afterwards.
                    aclHashCache[acl.Key] = hashBase64;

                    aclData.Add(new InputAccessControlListData
                    {
                        Id = acl.Key,
                        Hash = hash,
                        TechnologyId = acl.Value.Acl.TechnologyId,
                        OwnerAccountReferenceId = acl.Value.OwnerId,
                        IsProtected = acl.Value.Acl.IsProtected,
                        Properties = objectSerializer.Serialize(acl.Value.Acl.ExtendedProperties),
                    });

                    // Mapping rows are built only for ACLs that are not cached. Each row keeps the
                    // ACE's position in AceIds as AceIndex, so the entry order of the ACL is
                    // stored along with it.
                    for (var i = 0; i < acl.Value.AceIds.Length; i++)
                    {
                        aclMappingData.Add(new InputAccessControlListEntryMappingData
                        {
                            AclId = acl.Key,
                            AceId = acl.Value.AceIds[i],
                            AceIndex = i,
                        });
                    }
                }
            }
        }

        #endregion

        #region Resources, Properties and Messages

        // Resources, properties and messages are not cached and are sent in full for every
        // resource of the batch.
        var resourceData = new List<InputResourceData>();
        var propertyData = new List<InputObjectPropertyData>();
        var messageData = new List<InputObjectMessageData>();

        foreach (var resource in resources.GetAllIndexedResources())
        {
            // Resources without a property list contribute no property rows.
            if (resource.Value.Resource.Properties != null)
            {
                foreach (var propertyItem in resource.Value.Resource.Properties)
                {
                    // The values are serialized once, and that text is used both in the hash and
                    // as the stored value.
                    var serializedValue = objectSerializer.Serialize(propertyItem.Values);
                    // The property hash input is name and serialized values joined by a slash.
                    // Example: name "Owner" with values ["a"] → "Owner/" followed by the
                    // serialized array.
                    propertyData.Add(new InputObjectPropertyData
                    {
                        ObjectId = resource.Value.Resource.ResourceId,
                        Hash = hashing.GenerateHash(propertyItem.Name + "/" + serializedValue),
                        Name = propertyItem.Name,
                        Value = serializedValue
                    });
                }
            }

            #region Message data

            // Numbers the messages kept for this resource across both lists. Errors get 0 to n-1
            // and warnings continue after them. Skipped duplicates do not use up a number.
            var messageItemOrder = 0;
            // Holds the hash inputs of the current resource only. Identical messages are dropped
            // within one resource but are still written for every other resource that carries
            // them.
            var processedMessages = new HashSet<string>();

            if (resource.Value.Resource.Errors != null)
            {
                foreach (var errorItem in resource.Value.Resource.Errors)
                {
                    var parameters = objectSerializer.Serialize(errorItem.Message.Parameters);
                    // The hash input starts with the severity: 0 here for errors and 1 below for
                    // warnings. An error and a warning with the same id, texts, code and
                    // parameters therefore both survive the duplicate check.
                    var messageHashInput = $"0/{errorItem.Message.Id}/{errorItem.NativeMessage}/{errorItem.NativeCode}/{parameters}";
                    // HashSet.Add returns false for an input already seen on this resource, so the
                    // repeated message is skipped.
                    if (!processedMessages.Add(messageHashInput))
                    {
                        continue;
                    }

                    messageData.Add(new InputObjectMessageData
                    {
                        ObjectId = resource.Value.Resource.ResourceId,
                        Hash = hashing.GenerateHash(messageHashInput),
                        Severity = ErrorMessageSeverity,
                        ItemOrder = messageItemOrder++,
                        MessageId = errorItem.Message.Id,
                        NativeMessage = errorItem.NativeMessage,
                        NativeCode = errorItem.NativeCode,
                        Parameters = parameters,
                    });
                }
            }

            // Warnings are handled exactly like errors, except for the severity prefix and the
            // stored severity value.
            if (resource.Value.Resource.Warnings != null)
            {
                foreach (var warningItem in resource.Value.Resource.Warnings)
                {
                    var parameters = objectSerializer.Serialize(warningItem.Message.Parameters);
                    // The leading 1 keeps warning hash inputs distinct from error hash inputs with
                    // the same content.
                    var messageHashInput = $"1/{warningItem.Message.Id}/{warningItem.NativeMessage}/{warningItem.NativeCode}/{parameters}";
                    if (!processedMessages.Add(messageHashInput))
                    {
                        continue;
                    }

                    messageData.Add(new InputObjectMessageData
                    {
                        ObjectId = resource.Value.Resource.ResourceId,
                        Hash = hashing.GenerateHash(messageHashInput),
                        Severity = WarningMessageSeverity,
                        ItemOrder = messageItemOrder++,
                        MessageId = warningItem.Message.Id,
                        NativeMessage = warningItem.NativeMessage,
                        NativeCode = warningItem.NativeCode,
                        Parameters = parameters,
                    });
                }
            }

            #endregion

            // Every resource is sent with KeywordsId, ClassificationId and Size set to 0. The uri
            // is stored both as text and as its hash.
            resourceData.Add(new InputResourceData
            {
                Id = resource.Value.Resource.ResourceId,
                ParentId = resource.Value.Resource.ParentResourceId,
                TechnologyId = resource.Value.Resource.TechnologyId,
                SystemEntryPointId = resource.Value.Resource.SystemEntryPointId,
                ClaimId = resource.Value.Resource.ClaimId,
                Uri = resource.Value.Resource.Uri,
                UriHash = hashing.GenerateHash(resource.Value.Resource.Uri),
                SkippedParentNames = resource.Value.Resource.SkippedParentNames,
                Name = resource.Value.Resource.Name,
                Description = resource.Value.Resource.Description,
                Type = resource.Value.Resource.ObjectType,
                AclId = resource.Value.AclId,
                AclFlags = resource.Value.Resource.AclFlags,
                Depth = resource.Value.Resource.Depth,
                KeywordsId = 0,
                ClassificationId = 0,
                Size = 0,
            });
        }

        #endregion

        #region Calling database

        // The statistics counters are increased with Interlocked, so batches written from
        // different threads cannot lose increments. They count what this batch sends, before the
        // call, so a batch whose call throws is still counted.
        Interlocked.Add(ref this.accountReferences, accountReferenceData.Count);
        Interlocked.Add(ref accountReferenceCacheHits, existingAccountReferences.Count);
        Interlocked.Add(ref aces, aceData.Count);
        Interlocked.Add(ref aceCacheHits, existingAces.Count);
        Interlocked.Add(ref acls, aclData.Count);
        Interlocked.Add(ref aclCacheHits, existingAcls.Count);
        Interlocked.Add(ref this.resources, resourceData.Count);

        // Any failure of the database call is logged with its full text and rethrown, so
        // importScanResources and CloseScan stop at the failing batch.
        try
        {
            // lock here so that no other thread starts writing during this transaction ...
            lock (access[AccessScanResources])
            {
                // All ACL, resource, property and message arrays of the batch go to addResources
                // in one call. The existing-id pairs let the script link new ACLs and resources to
                // rows stored by earlier batches.
                using (var writeData = dataBaseCommandExecution.QueryCommand("technologies.addResources",
                           new Dictionary<string, object>
                           {
                               { "@ScanId", scanId }, { "@ExistingAccountReferences", existingAccountReferences.ToArray() },
                               { "@AccountReferences", accountReferenceData.ToArray() }, { "@ExistingAccessControlListEntryIds", existingAces.ToArray() },
                               { "@AccessControlListEntries", aceData.ToArray() }, { "@ExistingAccessControlListIds", existingAcls.ToArray() },
                               { "@AccessControlLists", aclData.ToArray() }, { "@AclAceMappings", aclMappingData.ToArray() },
                               { "@Resources", resourceData.ToArray() }, { "@ResourceProperties", propertyData.ToArray() },
                               { "@ResourceMessages", messageData.ToArray() },
                           }))
                {
                    // The three id caches are passed through ClearOversizedCache with limits of
                    // 20000, 10000 and 5000 before this batch's returned ids are added.
                    accountReferenceKeyIdCache.ClearOversizedCache(20000);
                    aceHashIdCache.ClearOversizedCache(10000);
                    aclHashIdCache.ClearOversizedCache(5000);

                    // Tables 0, 1 and 2 of the result hold _input_id/_data_id pairs for account
                    // references, ACEs and ACLs. Only input ids that were sent as new appear in
                    // the batch-local key maps, so any other returned pair is ignored.
                    foreach (DataRow dataRow in writeData.Tables[0].Rows)
                    {
                        if (keyCache.TryGetValue((int)dataRow["_input_id"], out var key))
                        {
                            // The indexer overwrites an existing entry, so a key that is returned
                            // again simply keeps the latest database id.
                            accountReferenceKeyIdCache[key] = (int)dataRow["_data_id"];
                        }
                    }

                    foreach (DataRow dataRow in writeData.Tables[1].Rows)
                    {
                        if (aceHashCache.TryGetValue((int)dataRow["_input_id"], out var key))
                        {
                            aceHashIdCache[key] = (int)dataRow["_data_id"];
                        }
                    }

                    foreach (DataRow dataRow in writeData.Tables[2].Rows)
                    {
                        if (aclHashCache.TryGetValue((int)dataRow["_input_id"], out var key))
                        {
                            aclHashIdCache[key] = (int)dataRow["_data_id"];
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The full exception text is logged here because the caller may only log the message.
            LogError(e.ToString());
            throw;
        }

        #endregion
    }

    /// <summary>
    /// Calculates the resource ACL anomaly flags
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - updateResourceChildrenAclFlags
    /// </remarks>
    private void calculateAclFlags(int scanId)
    {
        // lock here so that no other thread starts writing during this transaction ...
        lock (access[AccessScanResources])
        {
            // Runs only the children ACL flags script for the scan. CloseScan calls this after the
            // nested set has been calculated and all imported batches are written.
            LogDebug($"Close Scan {scanId}: ACL flags calculation: updating resource children ACL flags ...");
            dataBaseCommandExecution.ExecuteCommand("technologies.updateResourceChildrenAclFlags",
                new Dictionary<string, object> { { "@ScanId", scanId } });
        }
    }

    /// <summary>
    /// Clears internal caches
    /// </summary>
    private void clearCaches()
    {
        // The caches persist across all batches written for a scan. They are emptied when a scan
        // is closed or deleted, so later writes look ids up in the database again instead of
        // reusing these.
        accountReferenceKeyIdCache.Clear();
        aceHashIdCache.Clear();
        aclHashIdCache.Clear();
    }

    #endregion

    #region Database functions

    #region Resource retrieval

    /// <summary>
    /// Retrieves the number of available resources in the given scan
    /// </summary>
    private int getResourceCount(int scanId, int queryMode, int firstIndex, int count,
        string whereResources, string whereResourceUris, string whereAccountReferences, string whereResourceProperties,
        string whereResourceMessages, string whereResourceHierarchyParents, string whereResourceHierarchyChildren)
    {
        // The @ entries are plain parameters. The $$ entries carry SQL condition fragments such as
        // "R.[_parent_id] = 0", and callers pass "1 = 0", a condition no row satisfies, for
        // sections that should match nothing.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getResourceCount",
                   new Dictionary<string, object>
                   {
                       { "@ScanId", scanId },
                       { "@QueryMode", queryMode },
                       { "@FirstIndex", firstIndex },
                       { "@Count", count },
                       { "$$WHERE_RESOURCES$$", whereResources },
                       { "$$WHERE_RESOURCE_URIS$$", whereResourceUris },
                       { "$$WHERE_ACCOUNT_REFERENCE_RELATIONS$$", whereAccountReferences },
                       { "$$WHERE_RESOURCE_PROPERTIES$$", whereResourceProperties },
                       { "$$WHERE_RESOURCE_MESSAGES$$", whereResourceMessages },
                       { "$$WHERE_RESOURCE_HIERARCHY_PARENTS$$", whereResourceHierarchyParents },
                       { "$$WHERE_RESOURCE_HIERARCHY_CHILDREN$$", whereResourceHierarchyChildren },
                   }))
        {
            // The count is read from the first column of the first row, so the script must return
            // at least one row.
            return (int)dataSet.Tables[0].Rows[0][0];
        }
    }

    /// <summary>
    /// Retrieves the root resources of all scans in the given time range that match the query
    /// </summary>
    private ResourceData[] getRootResources(DateTime oldestScanTime, DateTime newestScanTime,
        StorageQueryData query)
    {
        // Collects the roots of every scan started within the given range, keeping only one root
        // per uri, and then sorts and pages them in memory.
        var rootResources = new List<ResourceData>();

        // Both ends of the time range are inclusive, since scans starting exactly at
        // oldestScanTime or newestScanTime are kept.
        var allScans = GetAllAvailableResourceScans()
            .Where(scan => scan.StartTime >= oldestScanTime && scan.StartTime <= newestScanTime)
            .ToArray();
        // The entry point ids of all scans in range are gathered into one list and turned into a
        // set, so ids shared by several scans appear once.
        var entryPointIds = allScans.Aggregate(new List<int>(), (list, scan) =>
        {
            list.AddRange(scan.RelativeSystemEntryPoints.Select(rsep => rsep.SystemEntryPointId));
            return list;
        }).ToHashSet();

        var processedUris = new HashSet<string>();
        // The set is replaced with the ids that GetSystemEntryPoints returns for it. Roots whose
        // entry point that call does not return are dropped below.
        entryPointIds = systemStorage.GetSystemEntryPoints(entryPointIds.ToArray()).Select(sep => sep.Id).ToHashSet();

        // sort interesting scans from newest to oldest
        Array.Sort(allScans, (s1, s2) => s2.StartTime.CompareTo(s1.StartTime));

        // Scans are visited newest first because of the sort above, so for a uri present in
        // several scans the root of the newest matching scan is the one kept.
        foreach (var scan in allScans)
        {
            // ReadRootResources loads full roots including ACLs, properties and messages, which
            // the in-memory query below can evaluate.
            foreach (var resource in ReadRootResources(scan.ScanId))
            {
                // The conditions short-circuit in order: known entry point, query match, then
                // first sighting of the uri. processedUris.Add only runs for roots that pass the
                // first two, so a non-matching root in a newer scan does not hide a matching root
                // with the same uri in an older scan.
                if (entryPointIds.Contains(resource.SystemEntryPointId) &&
                    ((InMemoryQueryResult)new InMemoryResourceQueryProcessor(null, resource).ProcessQuery(query.Query)).Result &&
                    processedUris.Add(resource.Uri)) // only add if the actual uri has not been processed from different scans before
                {
                    rootResources.Add(resource);
                }
            }
        }

        // Only the sorting names ResourceAclFlags and ResourceChildrenAclFlags get dedicated
        // comparers. Any other name, and a missing Sorting, fall back to sorting by name below.
        Comparison<ResourceData> comparison = null;
        // string.Equals with a null Sorting compares against null and yields false, so
        // query.Sorting is only dereferenced inside when it is set.
        if (string.Equals("ResourceAclFlags", query.Sorting?.Name))
        {
            // special case: grouping by technologies
            if (query.Sorting.Direction == SortAscending)
            {
                // Every comparer in this method orders by technology id ascending first. Direction
                // flips only the secondary key.
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        return r1.AclFlags.CompareTo(r2.AclFlags);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
            else
            {
                // Descending reverses only the flags within a technology. Example: technology 1
                // with flags 4 and 9 and technology 2 with flags 1 → (1, 9), (1, 4), (2, 1).
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        return r2.AclFlags.CompareTo(r1.AclFlags);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
        }

        // Same pattern as above, but the secondary key is the flags aggregated from the children
        // instead of the resource's own ACL flags.
        if (string.Equals("ResourceChildrenAclFlags", query.Sorting?.Name))
        {
            // special case: grouping by technologies
            if (query.Sorting.Direction == SortAscending)
            {
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        return r1.ChildrenAclFlags.CompareTo(r2.ChildrenAclFlags);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
            else
            {
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        return r2.ChildrenAclFlags.CompareTo(r1.ChildrenAclFlags);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
        }

        // Applies when no special sorting name matched, whatever other name or direction was
        // requested.
        if (comparison == null)
        {
            // Try sorting for Name as a default ...
            if (query.Sorting == null || query.Sorting.Direction == SortAscending)
            {
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        // CompareOrdinal compares character codes, so the order is case sensitive.
                        // Example: "Zeta" sorts before "apple" because 'Z' (90) is less than 'a'
                        // (97).
                        return string.CompareOrdinal(r1.Name, r2.Name);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
            else
            {
                comparison = delegate(ResourceData r1, ResourceData r2)
                {
                    if (r1.TechnologyId == r2.TechnologyId)
                    {
                        return string.CompareOrdinal(r2.Name, r1.Name);
                    }

                    return r1.TechnologyId.CompareTo(r2.TechnologyId);
                };
            }
        }

        // List.Sort is not stable, so roots that compare equal (same technology and name) may come
        // out in either order.
        rootResources.Sort(comparison);

        // Paging is applied after sorting and only in memory. All matching roots were loaded
        // first, so GetQueryRootResourceCount also receives the paged length.
        if (query.Paging != null)
        {
            // The removed range is limited to the number of matching roots, because RemoveRange
            // needs a range that exists.
            if (query.Paging.StartIndex > 0)
            {
                // Example: StartIndex 5 with 12 roots removes 5 and leaves 7. StartIndex 20 with
                // 12 roots removes min(20, 12) = 12 and leaves an empty list.
                rootResources.RemoveRange(0, Math.Min(query.Paging.StartIndex, rootResources.Count));
            }

            // Anything beyond Count is cut from the end. Example: 7 remaining roots with Count 3 →
            // RemoveRange(3, 4) leaves 3.
            if (rootResources.Count > query.Paging.Count)
            {
                rootResources.RemoveRange(query.Paging.Count, rootResources.Count - query.Paging.Count);
            }
        }

        return rootResources.ToArray();
    }

    /// <summary>
    /// Retrieves a representation of a resource collection which is read from the database
    /// </summary>
    private ResourceCollectionData getResources(int scanId, int queryMode, int firstIndex, int count, int resourceParts,
        string whereResources, string whereResourceUris, string whereAccountReferences, string whereResourceProperties,
        string whereResourceMessages, string whereResourceHierarchyParents, string whereResourceHierarchyChildren,
        string orderByResource)
    {
        // Requests complete rows. The Include flags are derived from the same resourceParts bits
        // that decide below which result tables exist.
        using (var resultData = dataBaseCommandExecution.QueryCommand("technologies.getResources",
                   new Dictionary<string, object>
                   {
                       { "@ResultType", CompleteResultType }, { "@ScanId", scanId },
                       { "@QueryMode", queryMode }, { "@FirstIndex", firstIndex }, { "@Count", count },
                       { "@IncludeAcls", (resourceParts & ResourcePartAcl) != 0 },
                       { "@IncludeProperties", (resourceParts & ResourcePartProperties) != 0 },
                       { "@IncludeMessages", (resourceParts & ResourcePartMessages) != 0 },
                       { "$$WHERE_RESOURCES$$", whereResources }, { "$$WHERE_RESOURCE_URIS$$", whereResourceUris },
                       { "$$WHERE_ACCOUNT_REFERENCE_RELATIONS$$", whereAccountReferences },
                       { "$$WHERE_RESOURCE_PROPERTIES$$", whereResourceProperties },
                       { "$$WHERE_RESOURCE_MESSAGES$$", whereResourceMessages },
                       { "$$WHERE_RESOURCE_HIERARCHY_PARENTS$$", whereResourceHierarchyParents },
                       { "$$WHERE_RESOURCE_HIERARCHY_CHILDREN$$", whereResourceHierarchyChildren },
                       { "$$ORDER_BY_RESOURCES$$", orderByResource },
                   }))
        {
            // Tables are consumed in a fixed order, with optional tables present only for
            // requested parts. Example: with resourceParts 2 (properties only), table 0 holds
            // resources, table 1 properties and table 2 entry points. With ResourcePartAll, tables
            // 0–3 hold the ACL data, then resources, properties, messages and entry points in
            // tables 4–7.
            var tableIndex = 0;
            var accountReferenceData =
                (resourceParts & ResourcePartAcl) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            var aceData = (resourceParts & ResourcePartAcl) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            var aclData = (resourceParts & ResourcePartAcl) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            var aclMappingData = (resourceParts & ResourcePartAcl) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            var resourceData = resultData.Tables[tableIndex++].Rows;
            var propertyData = (resourceParts & ResourcePartProperties) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            var messageData = (resourceParts & ResourcePartMessages) != 0 ? resultData.Tables[tableIndex++].Rows : null;
            // The relative entry point table is always last, whatever its index turned out to be.
            var relativeSystemEntryPointData = resultData.Tables[tableIndex].Rows;

            var result = new ResourceCollectionData(true);

            // The scan start time comes from the first entry point row, or DateTime.MinValue if
            // there is none. It is used as ReadTime for resources whose read time is null.
            var scanStartTime = relativeSystemEntryPointData.Count > 0
                ? new DateTime((long)relativeSystemEntryPointData[0]["_start_time_ticks"], DateTimeKind.Utc)
                : DateTime.MinValue;

            // pre-cache current access right categories (call performance++)
            var accessRightCategories = GetAccessRightCategories();

            if ((resourceParts & ResourcePartAcl) != 0)
            {
                // getAcls fills the account reference, ACE and ACL dictionaries of the result,
                // which the resource loop below uses for category calculation.
                getAcls(result, accountReferenceData, aceData, aclData, aclMappingData);
            }

            #region Message & property data

            // The two ids are shared by the message and property grouping below. Each group of
            // rows is cut where _resource_id changes.
            int messageCurrentId;
            int messageNextId;

            // The lookups keyed by resource id are filled first and attached while the resources
            // are built. The rows must arrive grouped by _resource_id, because an id reappearing
            // after another would hit Dictionary.Add with an existing key and throw.
            var errorMessageDictionary = new Dictionary<int, MessageData[]>();
            var warningMessageDictionary = new Dictionary<int, MessageData[]>();
            var propertyDictionary = new Dictionary<int, PropertyData[]>();

            if ((resourceParts & ResourcePartMessages) != 0)
            {
                // 0 marks that no resource has been seen yet. The > 0 check below keeps the first
                // row from flushing empty lists under id 0.
                messageCurrentId = 0;
                var errorMessages = new List<MessageData>();
                var warningMessages = new List<MessageData>();
                foreach (DataRow dataRow in messageData)
                {
                    messageNextId = (int)dataRow["_resource_id"];
                    // When the resource id changes, the lists collected so far are stored under
                    // the previous id. Example: rows for 7, 7, 9 → after the third row is read, id
                    // 7 gets its two messages and collecting continues for 9.
                    if (messageNextId != messageCurrentId && messageCurrentId > 0)
                    {
                        errorMessageDictionary.Add(messageCurrentId, errorMessages.ToArray());
                        warningMessageDictionary.Add(messageCurrentId, warningMessages.ToArray());
                        errorMessages.Clear();
                        warningMessages.Clear();
                    }

                    messageCurrentId = messageNextId;
                    // Rows with a severity other than the error and warning values are not added
                    // to either list.
                    switch ((byte)dataRow["_severity"])
                    {
                        case ErrorMessageSeverity:
                            errorMessages.Add(new MessageData
                            {
                                Message = new LanguageStringData
                                {
                                    Id = (int)dataRow["_message_id"],
                                    Parameters = objectSerializer.Deserialize<object[]>((string)dataRow["_parameters"]),
                                },
                                NativeMessage = CastValue<string>(dataRow["_native_message"]),
                                NativeCode = CastValue<int>(dataRow["_native_code"]),
                            });
                            break;
                        case WarningMessageSeverity:
                            warningMessages.Add(new MessageData
                            {
                                Message = new LanguageStringData
                                {
                                    Id = (int)dataRow["_message_id"],
                                    Parameters = objectSerializer.Deserialize<object[]>((string)dataRow["_parameters"]),
                                },
                                NativeMessage = CastValue<string>(dataRow["_native_message"]),
                                NativeCode = CastValue<int>(dataRow["_native_code"]),
                            });
                            break;
                    }
                }

                // The last group is only stored if it produced any messages. Nothing is stored
                // when the message table was empty.
                if (errorMessages.Count > 0 || warningMessages.Count > 0)
                {
                    errorMessageDictionary.Add(messageCurrentId, errorMessages.ToArray());
                    warningMessageDictionary.Add(messageCurrentId, warningMessages.ToArray());
                }
            }

            // Properties are grouped exactly like messages, reusing the same id variables.
            if ((resourceParts & ResourcePartProperties) != 0 && propertyData != null)
            {
                messageCurrentId = 0;
                var properties = new List<PropertyData>();
                foreach (DataRow dataRow in propertyData)
                {
                    messageNextId = (int)dataRow["_resource_id"];
                    if (messageNextId != messageCurrentId && messageCurrentId > 0)
                    {
                        propertyDictionary.Add(messageCurrentId, properties.ToArray());
                        properties.Clear();
                    }

                    messageCurrentId = messageNextId;
                    properties.Add(new PropertyData
                    {
                        Id = (long)dataRow["_id"],
                        Name = (string)dataRow["_name"],
                        Values = objectSerializer.Deserialize<string[]>((string)dataRow["_value"]),
                    });
                }

                // The final property group is stored only when it is not empty.
                if (properties.Count > 0)
                {
                    propertyDictionary.Add(messageCurrentId, properties.ToArray());
                }
            }

            #endregion

            // Each resource row becomes an indexed resource. Messages, properties and ACL
            // categories are attached from the lookups built above.
            foreach (DataRow dataRow in resourceData)
            {
                var parentId = (int)dataRow["_resource_parent_id"];
                var id = (int)dataRow["_resource_id"];
                var technologyId = (int)dataRow["_technology_id"];

                // The connector may be missing for an unknown technology. In that case the uri
                // below is returned as stored instead of normalized.
                var resourceConnector = technologyConnectorRegistry.GetTechnologyConnector(technologyId)?.ResourceConnector;

                // Resources without an entry in the property or message lookups receive empty
                // arrays rather than null. A null _skipped_parent_names becomes the JSON text
                // "null", which deserializes to null.
                var iResource = new ResourceCollectionData.IndexedResourceData
                {
                    AclId = (int)dataRow["_acl_id"],
                    Resource = new ResourceData
                    {
                        ResourceReferenceId = (long)dataRow["_resource_reference_id"],
                        ScanId = scanId,
                        TechnologyId = technologyId,
                        SystemEntryPointId = (int)dataRow["_system_entry_point_id"],
                        ClaimId = (int)dataRow["_claim_id"],
                        ResourceId = id,
                        ParentResourceId = parentId,
                        SkippedParentNames = JsonConvert.DeserializeObject<string[]>(CastValue<string>(dataRow["_skipped_parent_names"]) ?? "null"),
                        Name = CastValue<string>(dataRow["_name"]),
                        Description = CastValue<string>(dataRow["_description"]),
                        ObjectType = (int)dataRow["_type"],
                        Acl = null,
                        Depth = (int)dataRow["_depth"],
                        LeftBower = (long)dataRow["_left_bower"],
                        RightBower = (long)dataRow["_right_bower"],
                        AclFlags = (long)dataRow["_acl_flags"],
                        ChildrenAclFlags = (long)dataRow["_children_acl_flags"],
                        Uri = resourceConnector?.GetNormalUri((string)dataRow["_uri"]) ?? (string)dataRow["_uri"],
                        HasContainerChildren = (int)dataRow["_children_count"] > 0,
                        ReadTime = dataRow["_read_time"] is DBNull ? scanStartTime : CastValue<DateTime>(dataRow["_read_time"]),
                        Properties = propertyDictionary.TryGetValue(id, out var properties) ? properties : Array.Empty<PropertyData>(),
                        Warnings = warningMessageDictionary.TryGetValue(id, out var warnings) ? warnings : Array.Empty<MessageData>(),
                        Errors = errorMessageDictionary.TryGetValue(id, out var errors) ? errors : Array.Empty<MessageData>(),
                    },
                };

                // Runs only when ACLs were requested and the resource's ACL id is present in the
                // loaded ACLs.
                if ((resourceParts & ResourcePartAcl) != 0 &&
                    result.GetAllIndexedAcls().TryGetValue(iResource.AclId, out var indexedAcl) && indexedAcl != null)
                {
                    // Generate acl category information where it does not exist
                    var connector = technologyConnectorRegistry.GetTechnologyConnector(iResource.Resource.TechnologyId);
                    // The ACEs are taken from the same result that getAcls filled, so the category
                    // assigned below changes the objects held in the result.
                    var indexedAces = result.GetAllIndexedAces(false);
                    // A null AceIds array is treated as no ACEs.
                    foreach (var aceId in indexedAcl.AceIds ?? Array.Empty<int>())
                    {
                        // Only ACEs whose category is still undetermined are calculated, so ACEs
                        // that getAcls or an earlier resource sharing the ACL already handled are
                        // not recomputed. Without a connector the category stays undetermined.
                        if (connector != null && indexedAces.TryGetValue(aceId, out var indexedAce) &&
                            indexedAce.Ace.AccessRightCategoryId == UndeterminedAccessRightCategoryId)
                        {
                            indexedAce.Ace.AccessRightCategoryId =
                                connector.AccessRightConnector.CalculateCategory(accessRightCategories,
                                    indexedAce.Ace);
                        }
                    }
                }

                // The indexer replaces an earlier entry with the same id, so a duplicated resource
                // row keeps only its last occurrence.
                result.GetAllIndexedResources()[id] = iResource;

                // Resources with a parent id of 0 or less are roots and are not added to any
                // children list.
                if (parentId <= 0)
                {
                    continue;
                }

                // The parent's children list is created the first time a child of that parent is
                // seen. The parent itself need not be part of the result.
                if (!result.GetAllResourceChildrenIds().TryGetValue(parentId, out var children))
                {
                    children = new List<int>();
                    result.GetAllResourceChildrenIds()[parentId] = children;
                }

                // Children are listed in the order of the resource rows, which follows the
                // requested ORDER BY fragment.
                children.Add(id);
            }

            return result;
        }
    }

    /// <summary>
    /// Retrieves the resource references of a resource collection read from the database
    /// </summary>
    private ResourceReferenceData[] getScanResourceReferences(int scanId, int queryMode, int firstIndex, int count,
        string whereResources, string whereResourceUris, string whereAccountReferences, string whereResourceProperties,
        string whereResourceMessages, string whereResourceHierarchyParents, string whereResourceHierarchyChildren,
        string orderByResource)
    {
        // Uses the same getResources script in reference mode with all optional parts off, so only
        // one table is read.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getResources",
                   new Dictionary<string, object>
                   {
                       { "@ResultType", ReferenceResultType }, { "@ScanId", scanId },
                       { "@QueryMode", queryMode }, { "@FirstIndex", firstIndex }, { "@Count", count },
                       { "@IncludeAcls", false }, { "@IncludeProperties", false }, { "@IncludeMessages", false },
                       { "$$WHERE_RESOURCES$$", whereResources }, { "$$WHERE_RESOURCE_URIS$$", whereResourceUris },
                       { "$$WHERE_ACCOUNT_REFERENCE_RELATIONS$$", whereAccountReferences },
                       { "$$WHERE_RESOURCE_PROPERTIES$$", whereResourceProperties },
                       { "$$WHERE_RESOURCE_MESSAGES$$", whereResourceMessages },
                       { "$$WHERE_RESOURCE_HIERARCHY_PARENTS$$", whereResourceHierarchyParents },
                       { "$$WHERE_RESOURCE_HIERARCHY_CHILDREN$$", whereResourceHierarchyChildren },
                       { "$$ORDER_BY_RESOURCES$$", orderByResource },
                   }))
        {
            // Only the first table is read; nothing is normalized or joined.
            var resultData = dataSet.Tables[0].Rows;
            var result = new List<ResourceReferenceData>();
            foreach (DataRow dataRow in resultData)
            {
                // Unlike getResources, the uri is returned exactly as stored, without the
                // connector's normalization.
                var id = (int)dataRow["_resource_id"];
                var parentId = (int)dataRow["_resource_parent_id"];

                result.Add(new ResourceReferenceData
                {
                    ResourceReferenceId = (long)dataRow["_resource_reference_id"],
                    AclId = (int)dataRow["_acl_id"],
                    ScanId = scanId,
                    TechnologyId = (int)dataRow["_technology_id"],
                    SystemEntryPointId = (int)dataRow["_system_entry_point_id"],
                    ResourceId = id,
                    ParentResourceId = parentId,
                    Uri = (string)dataRow["_uri"],
                });
            }

            return result.ToArray();
        }
    }

    #endregion

    #region Acl retrieval

    /// <summary>
    /// Retrieves a detailed representation of the acl query result from the database
    /// </summary>
    private AccessControlListQueryResultData[] getScanAcls(int scanId, int queryMode, int firstIndex, int count, bool retrieveParentAcl,
        string whereAccountReferences, string whereAcls, string whereAces, string whereAccessRights)
    {
        // @ResultType is 1 when parent ACLs are requested and 0 otherwise. Only in the first case
        // is a fifth table read below.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanAccessControlLists",
                   new Dictionary<string, object>
                   {
                       { "@ScanId", scanId }, { "@QueryMode", queryMode },
                       { "@FirstIndex", firstIndex }, { "@Count", count },
                       { "@ResultType", retrieveParentAcl ? 1 : 0 }, { "$$WHERE_ACCOUNT_REFERENCE_RELATIONS$$", whereAccountReferences },
                       { "$$WHERE_ACCESS_CONTROL_LISTS$$", whereAcls }, { "$$WHERE_ACCESS_CONTROL_LIST_ENTRIES$$", whereAces },
                       { "$$WHERE_ACCESS_RIGHTS$$", whereAccessRights },
                   }))
        {
            // The four tables use the same layout that getAcls expects from getResources: account
            // references, ACEs, ACLs and ACL-to-ACE mappings.
            var accountReferenceResultData = dataSet.Tables[0].Rows;
            var aceResultData = dataSet.Tables[1].Rows;
            var aclResultData = dataSet.Tables[2].Rows;
            var aclAceMappingResultData = dataSet.Tables[3].Rows;

            var aclResult = new ResourceCollectionData(true);
            // A throwaway ResourceCollectionData is used only as a container for the dictionaries
            // getAcls fills.
            getAcls(aclResult, accountReferenceResultData, aceResultData, aclResultData, aclAceMappingResultData);

            if (retrieveParentAcl)
            {
                var result = new List<AccessControlListQueryResultData>();
                var acls = aclResult.GetAccessControlLists();

                // Table 4 pairs child and parent ACL ids with the parent's id. A pair whose child
                // ACL was not loaded is skipped.
                foreach (DataRow dataRow in dataSet.Tables[4].Rows)
                {
                    var childAclId = (int)dataRow["_child_acl_id"];
                    var parentAclId = (int)dataRow["_parent_acl_id"];
                    var parentId = (int)dataRow["_parent_id"];

                    if (acls.TryGetValue(childAclId, out var childAcl))
                    {
                        // If the parent ACL is not loaded, TryGetValue leaves parentAcl null while
                        // ParentAclId still carries the id from the row.
                        acls.TryGetValue(parentAclId, out var parentAcl);

                        result.Add(new AccessControlListQueryResultData
                        {
                            ChildAclId = childAclId,
                            ChildAcl = childAcl,
                            ParentAclId = parentAclId,
                            ParentAcl = parentAcl,
                            ParentId = parentId,
                        });
                    }
                }

                return result.ToArray();
            }

            // Without parent data, every loaded ACL with a positive id is returned on its own,
            // with parent fields set to 0 and null.
            return aclResult.GetAccessControlLists().
                Where(kvp => kvp.Key > 0).
                Select(kvp => new AccessControlListQueryResultData
                {
                    ChildAclId = kvp.Key,
                    ChildAcl = kvp.Value,
                    ParentAclId = 0,
                    ParentAcl = null,
                    ParentId = 0,
                }).ToArray();
        }
    }

    /// <summary>
    /// Retrieves acl data from the database result
    /// </summary>
    private void getAcls(ResourceCollectionData result, DataRowCollection accountReferenceRows, DataRowCollection aceRows,
        DataRowCollection aclRows, DataRowCollection aclAceMappingRows)
    {
        // The dictionaries are filled in place. Rows with an id already present replace the
        // earlier entry.
        var aclIndexedAccountReferences = result.GetAllAccountReferences();
        var aclIndexedAces = result.GetAllIndexedAces(false);
        var aclIndexedAcls = result.GetAllIndexedAcls();

        // Account reference rows are null when getResources did not request ACLs.
        if (accountReferenceRows != null)
        {
            foreach (DataRow dataRow in accountReferenceRows)
            {
                aclIndexedAccountReferences[(int)dataRow["_id"]] = new AccountReferenceData
                {
                    Id = (string)dataRow["_reference"],
                    Type = (int)dataRow["_type"],
                    ClaimId = (int)dataRow["_claim_id"],
                };
            }
        }

        // ACEs, ACLs and mappings are processed only when aceRows is given. In that case aclRows
        // and aclAceMappingRows must be given as well, because the loops below use them without
        // null checks.
        if (aceRows != null)
        {
            // pre-cache current access right categories (call performance++)
            var accessRightCategories = GetAccessRightCategories();

            // The access mask is stored as a number and converted back to its decimal string form
            // for AccessControlListEntryData.
            foreach (DataRow dataRow in aceRows)
            {
                aclIndexedAces[(int)dataRow["_id"]] = new ResourceCollectionData.IndexedAceData
                {
                    AccountReferenceId = (int)dataRow["_account_reference_id"],
                    Ace = new AccessControlListEntryData
                    {
                        AccessType = (byte)dataRow["_type"],
                        Purpose = (int)dataRow["_purpose"],
                        HierarchyFlags = (byte)dataRow["_hierarchy_flags"],
                        IsInherited = (bool)dataRow["_is_inherited"],
                        AccessMask = ((long)dataRow["_right_mask"]).ToString(),
                        Rights = (string)dataRow["_right_text"],
                        ExtendedProperties = objectSerializer.Deserialize<Dictionary<string, string>>((string)dataRow["_right_properties"]),
                    },
                };
            }

            // Rejoin data from multiple acl queries
            var mappingIndex = 0;
            // ACLs and mappings are joined by one forward walk over both tables. Both must be
            // ordered by ACL id ascending. Example: ACL rows 3, 7 and mapping rows (3,10), (3,11),
            // (5,12), (7,13) → ACL 3 gets [10, 11], the mapping for 5 is skipped, ACL 7 gets [13].
            foreach (DataRow aclRow in aclRows)
            {
                var aceIds = new List<int>();

                var aclId = (int)aclRow["_id"];
                // Mapping rows of ACL ids that have no ACL row are passed over here.
                while (mappingIndex < aclAceMappingRows.Count && (int)aclAceMappingRows[mappingIndex]["_acl_id"] < aclId)
                {
                    mappingIndex++;
                }

                // All consecutive mapping rows of this ACL are collected in table order, leaving
                // the index on the first row of a later ACL.
                while (mappingIndex < aclAceMappingRows.Count && (int)aclAceMappingRows[mappingIndex]["_acl_id"] == aclId)
                {
                    aceIds.Add((int)aclAceMappingRows[mappingIndex]["_ace_id"]);
                    mappingIndex++;
                }

                // Add acl as complete as possible
                aclIndexedAcls[aclId] = new ResourceCollectionData.IndexedAclData
                {
                    AceIds = aceIds.ToArray(),
                    OwnerId = (int)aclRow["_owner_account_reference_id"],
                    Acl = new AccessControlListData
                    {
                        Aces = null,
                        TechnologyId = (int)aclRow["_technology_id"],
                        IsProtected = (bool)aclRow["_is_protected"],
                        ExtendedProperties = objectSerializer.Deserialize<Dictionary<string, string>>((string)aclRow["_properties"]),
                    },
                };
            }

            // After all ACLs are built, the category of every undetermined ACE is calculated with
            // the connector of the ACL's technology. ACLs without ACE ids are skipped.
            foreach (var acl in aclIndexedAcls.Values.Where(acl => acl?.AceIds?.Length > 0))
            {
                var connector = technologyConnectorRegistry.GetTechnologyConnector(acl.Acl.TechnologyId);
                // Without a connector for the technology, the ACL's ACEs keep the undetermined
                // category.
                if (connector == null)
                {
                    continue;
                }

                foreach (var ace in acl.AceIds)
                {
                    // ACE ids listed by the ACL but missing from the loaded ACEs are ignored, as
                    // are ACEs that already have a category.
                    if (aclIndexedAces.TryGetValue(ace, out var indexedAce) &&
                        indexedAce?.Ace != null &&
                        indexedAce.Ace.AccessRightCategoryId == UndeterminedAccessRightCategoryId)
                    {
                        indexedAce.Ace.AccessRightCategoryId =
                            connector.AccessRightConnector.CalculateCategory(accessRightCategories, indexedAce.Ace);
                    }
                }
            }
        }
    }

    #endregion

    #region Statistics retrieval

    /// <summary>
    /// Retrieves number of distinct resource scan message references in a resource scan
    /// </summary>
    private int getScanMessageCount(int scanId, int severity)
    {
        // The severity passed in is one of the two constants, and the count is read from the first
        // cell.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanMessageCount",
                   new Dictionary<string, object> { { "@ScanId", scanId }, { "@Severity", severity } }))
        {
            return (int)dataSet.Tables[0].Rows[0][0];
        }
    }

    #endregion

    #endregion

    #region Public methods

    #region Writing

    /// <summary>
    /// Creates a new resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - createScan
    /// </remarks>
    /// <param name="userId">Id of the user who called this scan</param>
    /// <param name="mode">Scan mode</param>
    /// <param name="scanTime">Scan start time</param>
    /// <param name="relativeSystemEntryPoints">Relative system entry points to scan</param>
    /// <param name="originalScanId">If scan is a special rescan, this is the scan id that has originally been rescanned</param>
    public int CreateScan(int userId, int mode, DateTime scanTime, RelativeSystemEntryPointData[] relativeSystemEntryPoints, int originalScanId)
    {
        // The start time is passed twice, once as the value ToSqlDateTime returns and once as that
        // value's ticks, so both columns describe the same instant. The entry points are converted
        // into input rows of entry point id and relative uri.
        using (var result = dataBaseCommandExecution.QueryCommand("technologies.createScan",
                   new Dictionary<string, object>
                   {
                       { "@UserId", userId }, { "@Mode", mode }, { "@StartTime", scanTime.ToSqlDateTime() },
                       { "@StartTimeTicks", scanTime.ToSqlDateTime().Ticks }, { "@RelativeSystemEntryPoints", relativeSystemEntryPoints.Select(rsep => new InputRelativeSystemEntryPointData { SystemEntryPointId = rsep.SystemEntryPointId, RelativeUri = rsep.RelativeUri }).ToArray() },
                       { "@OriginalScanId", originalScanId },
                   }))
        {
            // The new scan id is returned only when the result is exactly one table with one row
            // and one column. Any other shape yields -1.
            var id = result.Tables.Count == 1 && result.Tables[0].Rows.Count == 1 &&
                     result.Tables[0].Rows[0].ItemArray.Length == 1
                ? (int)result.Tables[0].Rows[0][0]
                : -1;
            // The entry point ids are logged as a JSON array, for example [3,5].
            LogDebug(
                $"Scan {id} created for entry points {JsonConvert.SerializeObject(relativeSystemEntryPoints.Select(rsep => rsep.SystemEntryPointId))}");
            return id;
        }
    }

    /// <summary>
    /// Retrieves the number of non deleted resources in a scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getActiveScanResourceCount
    /// </remarks>
    public int GetScanResourceCount(int scanId)
    {
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getActiveScanResourceCount",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            // Returns 0 unless the result is exactly one table with one row and one column.
            // CastValue converts the cell to int.
            return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 &&
                   dataSet.Tables[0].Rows[0].ItemArray.Length == 1
                ? CastValue<int>(dataSet.Tables[0].Rows[0][0])
                : 0;
        }
    }

    /// <summary>
    /// Retrieves the maximum resource id found in a resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getMaxResourceId
    /// </remarks>
    public int GetMaxResourceId(int scanId)
    {
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getMaxResourceId",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            // Looser than GetScanResourceCount: any result with at least one table, row and column
            // is accepted, and its first cell is used.
            return dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 &&
                   dataSet.Tables[0].Rows[0].ItemArray.Length > 0
                ? (int)dataSet.Tables[0].Rows[0][0]
                : 0;
        }
    }

    /// <summary>
    /// Retrieves the number of active (started but not completed) scan tasks
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanTaskCount
    /// </remarks>
    public int GetScanTaskCount(int scanId, int siteId, int systemEntryPointId)
    {
        using (var result = dataBaseCommandExecution.QueryCommand("technologies.getScanTaskCount",
                   new Dictionary<string, object>
                   {
                       { "@ScanId", scanId }, { "@SiteId", siteId }, { "@SystemEntryPointId", systemEntryPointId },
                   }))
        {
            // Each step falls back to null, and finally to 0, so a result without table, row or
            // column returns 0 instead of throwing.
            return CastValue<int>(result.Tables.OfType<DataTable>().FirstOrDefault()?.Rows.OfType<DataRow>()
                .FirstOrDefault()?.ItemArray.FirstOrDefault() ?? 0);
        }
    }

    /// <summary>
    /// Increments the number of active (started but not completed) scan tasks by one
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - updateScanTaskCount
    /// </remarks>
    public int IncrementScanTaskCount(int scanId, int siteId, int systemEntryPointId)
    {
        using (var result = dataBaseCommandExecution.QueryCommand("technologies.updateScanTaskCount",
                   new Dictionary<string, object>
                   {
                       { "@ScanId", scanId }, { "@SiteId", siteId }, { "@SystemEntryPointId", systemEntryPointId },
                       { "@Diff", 1 },
                   }))
        {
            // The script returns the count after adding 1, and that new value is handed back to
            // the caller.
            return (int)result.Tables[0].Rows[0]["_current_task_count"];
        }
    }

    /// <summary>
    /// Decrements the number of active (started but not completed) scan tasks by one
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - updateScanTaskCount
    /// </remarks>
    public void DecrementScanTaskCount(int scanId, int siteId, int systemEntryPointId)
    {
        // The same script is called with -1. No value is read back.
        dataBaseCommandExecution.ExecuteCommand("technologies.updateScanTaskCount",
            new Dictionary<string, object>
            {
                { "@ScanId", scanId }, { "@SiteId", siteId }, { "@SystemEntryPointId", systemEntryPointId },
                { "@Diff", -1 },
            });
    }

    /// <summary>
    /// Stores a resource collection to be imported when the scan is closed
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - addResourceCollection
    /// </remarks>
    public int WriteResources(int scanId, Guid writerId, ResourceCollectionData resources)
    {
        // Serializing and compressing happen before the lock is taken, so only the database insert
        // is serialized with other writers of collections.
        var resourceCollection = objectSerializer.Serialize(resources).Compress(Encoding.UTF8);

        // Insertions of resource collections are serialized within this instance by their own
        // lock, separate from the lock used when importing them.
        lock (access[AccessScanResourceCollections])
        {
            using (var result = dataBaseCommandExecution.QueryCommand("technologies.addResourceCollection",
                       new Dictionary<string, object>
                       {
                           { "@ScanId", scanId }, { "@WriterId", writerId }, { "@ResourceCount", resources.GetResourceCount() },
                           { "@Collection", resourceCollection },
                       }))
            {
                // Returns the first cell of the script's result.
                return (int)result.Tables[0].Rows[0][0];
            }
        }
    }

    /// <summary>
    /// Marks all uncompleted resource collections to be completed
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - finishWriterResourceCollections
    /// </remarks>
    public void FinishWriterResourceCollections(int scanId, Guid writerId)
    {
        // Passes scan and writer id to the script. No result is read back.
        dataBaseCommandExecution.ExecuteCommand("technologies.finishWriterResourceCollections",
            new Dictionary<string, object> { { "@ScanId", scanId }, { "@WriterId", writerId } });
    }

    /// <summary>
    /// Adds the given resource ids to the list of modified resource references
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - addModifiedScanResourceReferences
    /// </remarks>
    public void AddModifiedScanResourceReferences(ResourceReferenceData[] resources)
    {
        // References are grouped by scan id, because the script takes one scan id per call.
        // Example: references from scans 4, 4 and 9 → two calls, one with two ids for scan 4 and
        // one with one id for scan 9.
        var resourceIdToScanId = new Dictionary<int, List<long>>();
        foreach (var resource in resources)
        {
            if (!resourceIdToScanId.TryGetValue(resource.ScanId, out var resourceReferenceIds))
            {
                resourceReferenceIds = [];
                resourceIdToScanId.Add(resource.ScanId, resourceReferenceIds);
            }

            resourceReferenceIds.Add(resource.ResourceReferenceId);
        }

        foreach (var resourceReferenceIdList in resourceIdToScanId)
        {
            // One call is made per scan found in the input. An empty input makes no call.
            dataBaseCommandExecution.ExecuteCommand("technologies.addModifiedScanResourceReferences",
                new Dictionary<string, object>
                {
                    { "@ScanId", resourceReferenceIdList.Key },
                    { "@ResourceReferenceIds", resourceReferenceIdList.Value.ToArray() },
                });
        }
    }

    /// <summary>
    /// Retrieves the modified resource references of the given scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getModifiedScanResourceReferences
    /// </remarks>
    /// <returns>List of resource references</returns>
    public ResourceReferenceData[] GetModifiedScanResourceReferences(int scanId)
    {
        // Reads the references stored for the scan. Uris are returned as stored.
        using (var result = dataBaseCommandExecution.QueryCommand("technologies.getModifiedScanResourceReferences",
                   new Dictionary<string, object> { { "@ScanId", scanId }, }))
        {
            var resultData = result.Tables[0].Rows;
            var references = new List<ResourceReferenceData>();
            foreach (DataRow dataRow in resultData)
            {
                references.Add(new ResourceReferenceData
                {
                    ResourceReferenceId = (long)dataRow["_resource_reference_id"],
                    AclId = (int)dataRow["_acl_id"],
                    ScanId = scanId,
                    TechnologyId = (int)dataRow["_technology_id"],
                    SystemEntryPointId = (int)dataRow["_system_entry_point_id"],
                    ResourceId = (int)dataRow["_resource_id"],
                    ParentResourceId = (int)dataRow["_parent_id"],
                    Uri = (string)dataRow["_uri"],
                });
            }

            return references.ToArray();
        }
    }

    /// <summary>
    /// Enqueues resources to process
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - enqueueUnprocessedScanResources
    /// </remarks>
    /// <param name="scanId">Current scan id</param>
    /// <param name="systemEntryPointId">Current system entry point id</param>
    /// <param name="scanResources">Enqueued scan resources</param>
    public void EnqueueUnprocessedScanResources(int scanId, int systemEntryPointId, ScanResourceData[] scanResources)
    {
        // Input rows are built before the lock, so only the database call runs while holding it.
        var unprocessedScanResourceData = new List<InputUnprocessedScanResourceData>();
        foreach (var resource in scanResources)
        {
            unprocessedScanResourceData.Add(new InputUnprocessedScanResourceData
            {
                SiteId = resource.SiteId,
                ParentResourceId = resource.ParentResourceId,
                IsFolder = resource.IsFolder,
                Depth = resource.Depth,
                Uri = resource.Uri,
                ScanUri = resource.ScanUri,
                ParentUri = resource.ParentUri,
                ParentScanUri = resource.ParentScanUri,
                SavedParentResourceId = resource.SavedParentResourceId,
                SkippedParentNames = resource.SkippedParentNames,
                AnalyzerResultResourceIds = objectSerializer.Serialize(resource.AnalyzerResultResourceIds, false),
                ClaimId = resource.ClaimId,
            });
        }

        // Enqueue, count, dequeue and delete of unprocessed resources share one lock, so they
        // never overlap within this instance.
        lock (access[AccessScanUnprocessedResources])
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.enqueueUnprocessedScanResources",
                new Dictionary<string, object>
                {
                    {
                        "@ScanId", scanId
                    },
                    { "@SystemEntryPointId", systemEntryPointId }, { "@UnprocessedScanResources", unprocessedScanResourceData.ToArray() },
                });
        }
    }

    #endregion

    #region Reading

    #region Scan reading

    /// <summary>
    /// Retrieves the number of unprocessed resources in the given parameter set
    /// </summary>
    public int GetUnprocessedScanResourceCount(int scanId, int siteId, int systemEntryPointId, int minDequeueSeconds)
    {
        lock (access[AccessScanUnprocessedResources])
        {
            // @Now is the current UTC time in ticks, and @MinTimeDiff converts seconds to
            // 100-nanosecond ticks, for example 30 seconds → 300,000,000.
            using (var result = dataBaseCommandExecution.QueryCommand("technologies.getUnprocessedScanResourceCount",
                       new Dictionary<string, object>
                       {
                           { "@ScanId", scanId }, { "@SiteId", siteId }, { "@SystemEntryPointId", systemEntryPointId },
                           { "@Now", currentTime.GetCurrentUtcTime().Ticks }, { "@MinTimeDiff", minDequeueSeconds * 10000000L }
                       }))
            {
                return (int)result.Tables[0].Rows[0][0];
            }
        }
    }

    /// <summary>
    /// Dequeues unprocessed scan resources
    /// </summary>
    public ScanResourceData[] DequeueUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId,
        int maxResourceCount, int minDequeueSeconds)
    {
        DataSet result;
        // Only the database call is made under the lock. Turning the rows into ScanResourceData
        // happens after the lock is released.
        lock (access[AccessScanUnprocessedResources])
        {
            result = dataBaseCommandExecution.QueryCommand("technologies.dequeueUnprocessedScanResources",
                new Dictionary<string, object>
                {
                    { "@ScanId", scanId }, { "@SiteId", siteId }, { "@SystemEntryPointId", systemEntryPointId },
                    { "@Max", maxResourceCount }, { "@Now", currentTime.GetCurrentUtcTime().Ticks }, { "@MinTimeDiff", minDequeueSeconds * 10000000L }
                });
        }

        // The DataSet obtained inside the lock is disposed once the rows have been read.
        using (result)
        {
            var maxResourceData = new List<ScanResourceData>();
            foreach (DataRow dataRow in result.Tables[0].Rows)
            {
                // A null column comes back as null, and then SkippedParentNames stays null instead
                // of being deserialized.
                var skippedParentNames = CastValue<string>(dataRow["_skipped_parent_names"]);
                // SavedParentResourceId falls back to the parent resource id when the column is
                // null. A null analyzer id column becomes the text "null" before deserialization.
                maxResourceData.Add(new ScanResourceData
                {
                    Id = (long)dataRow["_id"],
                    SiteId = siteId,
                    ParentResourceId = (int)dataRow["_parent_resource_id"],
                    IsFolder = (bool)dataRow["_is_folder"],
                    Depth = (int)dataRow["_depth"],
                    Uri = (string)dataRow["_uri"],
                    ParentUri = CastValue<string>(dataRow["_parent_uri"]),
                    ParentScanUri = CastValue<string>(dataRow["_parent_scan_uri"]),
                    SavedParentResourceId = dataRow.IsNull("_saved_parent_resource_id") ? (int)dataRow["_parent_resource_id"] : (int)dataRow["_saved_parent_resource_id"],
                    SkippedParentNames = skippedParentNames == null ? null : JsonConvert.DeserializeObject<string[]>(skippedParentNames),
                    AnalyzerResultResourceIds = objectSerializer.Deserialize<Dictionary<string, int>>(CastValue<string>(dataRow["_analyzer_result_ids"]) ?? "null", false),
                    ClaimId = (int)dataRow["_claim_id"],
                });
            }

            return maxResourceData.ToArray();
        }
    }

    #endregion

    #region Scan writing

    /// <summary>
    /// Deletes unprocessed scan resources
    /// </summary>
    public void DeleteUnprocessedScanResources(int scanId, int siteId, int systemEntryPointId, long[] scanResourceIds)
    {
        // Deletion uses the unprocessed-resources lock so it cannot interleave with a dequeue in
        // this instance.
        lock (access[AccessScanUnprocessedResources])
        {
            dataBaseCommandExecution.ExecuteCommand("technologies.deleteUnprocessedScanResources",
                new Dictionary<string, object>
                {
                    { "@ScanId", scanId },
                    { "@Ids", scanResourceIds },
                });
        }
    }

    /// <summary>
    /// Closes the given resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - closeResourceScanCalculateNestedSet
    /// - updateResourceChildrenAclFlags
    /// - technologies.updateRescanResources
    /// - updateResourceChildrenAclFlags
    /// - closeResourceScanCalculateUriOrder
    /// - closeResourceScanMoveMessageMapping
    /// - closeResourceScanMovePropertyMapping
    /// - closeResourceScanDeleteModifiedResources
    /// - closeResourceScanMoveResources
    /// - closeResourceScanDeleteResourceCollections
    /// - closeResourceScanFinalize
    /// - closeResourceScanRestartIncompleteLastStep
    /// </remarks>
    public int CloseScan(Guid taskPipelineId, string taskId, int scanId, int originalScanId, int result)
    {
        // The single-parameter set is shared by every close step that only needs the scan id.
        var scanParameters = new Dictionary<string, object> { { "@ScanId", scanId } };

        LogInfo($"Close Scan {scanId}: import scan resources ...");
        // The import runs before the try block, so a failure while importing is rethrown without
        // the restart script in the catch below.
        importScanResources(taskPipelineId, taskId, scanId);

        try
        {
            LogInfo($"Close Scan {scanId}: calculating resource hierarchy ...");
            if (!taskPipelineId.Equals(Guid.Empty) && !string.IsNullOrEmpty(taskId))
            {
                taskPipelineStorage?.SetExecutingTaskStatusMessage(taskPipelineId, taskId, 152.ToLanguageString());
            }

            // lock here so that no other thread starts writing during this long-running transaction ...
            lock (access[AccessScanResources])
            {
                // Takes the resource lock, so this runs only when no writeResources batch or other
                // locked resource step is executing in this instance.
                dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanCalculateNestedSet",
                    scanParameters);
            }

            // done only after writes are finished
            LogInfo($"Close Scan {scanId}: calculating ACL anomalies ...");
            if (!taskPipelineId.Equals(Guid.Empty) && !string.IsNullOrEmpty(taskId))
            {
                taskPipelineStorage?.SetExecutingTaskStatusMessage(taskPipelineId, taskId, 153.ToLanguageString());
            }

            // Called only after the nested set step, and it takes the same resource lock.
            calculateAclFlags(scanId);

            // Only a rescan (original scan id greater than 0) updates the rescanned resources and
            // then recalculates children ACL flags a second time.
            if (originalScanId > 0)
            {
                LogInfo($"Close Scan {scanId}: update rescan resources ...");
                // The current UTC time is passed to the rescan update as the scan time, after
                // ToSqlDateTime conversion.
                dataBaseCommandExecution.ExecuteCommand("technologies.updateRescanResources",
                    new Dictionary<string, object>
                    {
                        { "@OldScanId", originalScanId },
                        { "@NewScanId", scanId },
                        { "@ScanTime", currentTime.GetCurrentUtcTime().ToSqlDateTime() },
                    });

                LogInfo($"Close Scan {scanId}: updating changed resource children ACL anomalies ...");
                // Runs the same script that calculateAclFlags runs, this time without taking the
                // resource lock.
                dataBaseCommandExecution.ExecuteCommand("technologies.updateResourceChildrenAclFlags",
                    scanParameters);
            }

            // All batches are written at this point, so the id caches are no longer needed for
            // this scan.
            clearCaches();

            // Wrap up and publish scan
            if (!taskPipelineId.Equals(Guid.Empty) && !string.IsNullOrEmpty(taskId))
            {
                taskPipelineStorage?.SetExecutingTaskStatusMessage(taskPipelineId, taskId, 154.ToLanguageString());
            }

            LogInfo($"Close Scan {scanId}: publishing scan data");
            // The publishing moves that follow take the resource, message or property lock
            // matching the area they change.
            lock (access[AccessScanResources])
            {
                LogDebug($"Close Scan {scanId}: calculate uri order");
                dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanCalculateUriOrder",
                    scanParameters);
            }

            // The message mapping move takes the message lock, which no other shown method uses.
            lock (access[AccessScanMessages])
            {
                LogDebug($"Close Scan {scanId}: move message mapping");
                dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanMoveMessageMapping",
                    scanParameters);
            }

            // The property mapping move takes its own property lock, likewise used only here.
            lock (access[AccessScanProperties])
            {
                LogDebug($"Close Scan {scanId}: move property mapping");
                dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanMovePropertyMapping",
                    scanParameters);
            }

            // Resources are moved last among the locked steps, after uri order, message and
            // property mappings.
            lock (access[AccessScanResources])
            {
                LogDebug($"Close Scan {scanId}: move resources");
                dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanMoveResources",
                    scanParameters);
            }

            // no longer needed
            LogDebug($"Close Scan {scanId}: delete modified resources");
            // The delete steps for modified resources and for the stored resource collections run
            // without any lock.
            dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanDeleteModifiedResources",
                scanParameters);

            // no longer needed
            LogDebug($"Close Scan {scanId}: delete resource collections");
            // The stored collections that importScanResources read are removed only after every
            // publishing step has succeeded.
            dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanDeleteResourceCollections",
                scanParameters);

            LogDebug($"Close Scan {scanId}: finalizing");
            int closeResult;
            // Stores the end time and the passed result code. The script's single return value
            // becomes the return value of CloseScan.
            using (var endTime = dataBaseCommandExecution.QueryCommand("technologies.closeResourceScanFinalize",
                       new Dictionary<string, object> { { "@ScanId", scanId }, {
                           "@EndTime", currentTime.GetCurrentUtcTime().ToSqlDateTime()
                       }, { "@Result", result } }))
            {
                LogInfo($"Close Scan {scanId}: finished!");
                // Returns -1 unless the finalize script returns exactly one table with one row and
                // one column.
                closeResult = endTime.Tables.Count == 1 && endTime.Tables[0].Rows.Count == 1 && endTime.Tables[0].Rows[0].ItemArray.Length == 1
                    ? (int)endTime.Tables[0].Rows[0][0]
                    : -1;
            }

            // The unique id context named after the scan is deleted only after a successful close.
            uniqueIdProvider.DeleteContext("welvanix.scan." + scanId);
            return closeResult;
        }
        catch (Exception e)
        {
            // Only the message is logged here. The restart script runs on the same scan id, and
            // the original exception is rethrown.
            LogError("Error while closing scan: " + e.Message);
            dataBaseCommandExecution.ExecuteCommand("technologies.closeResourceScanRestartIncompleteLastStep",
                scanParameters);
            throw;
        }
    }

    /// <summary>
    /// Deletes the given resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - deleteScan
    /// </remarks>
    public void DeleteScan(int scanId)
    {
        // The caches are cleared after the delete script, so no id cached during earlier writes is
        // reused afterwards.
        dataBaseCommandExecution.ExecuteCommand("technologies.deleteScan", new Dictionary<string, object> { { "@ScanId", scanId } });

        clearCaches();
    }

    /// <summary>
    /// Removes unused resource scan data (all data that does not fit to a certain resource scan - e.g. if writes failed or are marked not ready to be final)
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - removeUnusedResourceData
    /// </remarks>
    public void RemoveUnusedResourceData()
    {
        // Takes no parameters. Activate also queues this call whenever the service starts.
        dataBaseCommandExecution.ExecuteCommand("technologies.removeUnusedResourceData");
    }

    #endregion

    #region Scan basic data queries

    /// <summary>
    /// Retrieves all available resource data scans
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getAllAvailableScans
    /// </remarks>
    public ScanInformationData[] GetAllAvailableResourceScans()
    {
        // Passes an empty parameter set. getResourceScans expects at least three result tables.
        using (var dataSet =
               dataBaseCommandExecution.QueryCommand("technologies.getAllAvailableScans", new Dictionary<string, object>()))
        {
            return getResourceScans(dataSet);
        }
    }

    /// <summary>
    /// Retrieves the oldest and newest resource scan time from the database
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getOldestNewestScanTimes
    /// </remarks>
    public OldestNewestScanTimeData GetOldestNewestScanTimes()
    {
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getOldestNewestScanTimes",
                   new Dictionary<string, object>()))
        {
            // Reads only the first row. Both times are passed through GetUtcTime before being
            // returned.
            return new OldestNewestScanTimeData
            {
                OldestScanTime = GetUtcTime((DateTime)dataSet.Tables[0].Rows[0]["_oldest_scan_time"]),
                NewestScanTime = GetUtcTime((DateTime)dataSet.Tables[0].Rows[0]["_newest_scan_time"]),
            };
        }
    }

    /// <summary>
    /// Retrieves all resource data scans of the given system entry points
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getSystemEntryPointsResourceScans
    /// </remarks>
    public ScanInformationData[] GetSystemEntryPointsResourceScans(int[] systemEntryPointIds)
    {
        // The id array is passed as one parameter, and the result has the same three-table layout.
        using (var dataSet =
               dataBaseCommandExecution.QueryCommand("technologies.getSystemEntryPointsResourceScans",
                   new Dictionary<string, object>
                   {
                       {
                           "@SystemEntryPointIds", systemEntryPointIds
                       },
                   }))
        {
            return getResourceScans(dataSet);
        }
    }

    /// <summary>
    /// Builds resource scan information data from the result dataset
    /// </summary>
    private ScanInformationData[] getResourceScans(DataSet dataSet)
    {
        // Table 1 holds relative entry points and table 2 holds claims, each tagged with a scan
        // id. They are grouped by scan id first and attached to the scan rows of table 0.
        var scanRelativeEntryPoints = new Dictionary<int, List<RelativeSystemEntryPointData>>();
        foreach (DataRow dataRow in dataSet.Tables[1].Rows)
        {
            var scanId = (int)dataRow["_scan_id"];
            if (!scanRelativeEntryPoints.TryGetValue(scanId, out var relativeEntryPoints))
            {
                relativeEntryPoints = [];
                scanRelativeEntryPoints.Add(scanId, relativeEntryPoints);
            }

            relativeEntryPoints.Add(new RelativeSystemEntryPointData
            {
                SystemEntryPointId = (int)dataRow["_system_entry_point_id"],
                RelativeUri = CastValue<string>(dataRow["_relative_uri"]),
            });
        }

        // Claim rows are grouped per scan in table order. Each row becomes one ScanClaimData.
        var scansClaims = new Dictionary<int, List<ScanClaimData>>();
        foreach (DataRow dataRow in dataSet.Tables[2].Rows)
        {
            var scanId = (int)dataRow["_scan_id"];
            var claimId = (int)dataRow["_claim_id"];
            var technologyId = (int)dataRow["_technology_id"];
            var types = (int)dataRow["_types"];

            if (!scansClaims.TryGetValue(scanId, out var scansClaim))
            {
                scansClaim = [];
                scansClaims[scanId] = scansClaim;
            }

            scansClaim.Add(new ScanClaimData
            {
                ClaimId = claimId,
                TechnologyId = technologyId,
                ObjectTypes = types,
            });
        }

        // StartTime is rebuilt from the stored ticks, while Duration subtracts the converted start
        // column from the converted end column. Scans without entry point or claim rows get empty
        // arrays.
        return dataSet.Tables[0].Rows.OfType<DataRow>().Select(dataRow => new ScanInformationData
        {
            ScanId = (int)dataRow["_id"],
            Result = (int)dataRow["_result"],
            UserId = (int)dataRow["_user_id"],
            Mode = (int)dataRow["_mode"],
            StartTime = new DateTime((long)dataRow["_start_time_ticks"], DateTimeKind.Utc).ToSqlDateTime(),
            Duration = GetUtcTime(dataRow["_end_time"]).ToSqlDateTime().Subtract(GetUtcTime(dataRow["_start_time"]).ToSqlDateTime()),
            RelativeSystemEntryPoints = scanRelativeEntryPoints.TryGetValue((int)dataRow["_id"], out var relativeEntryPoints) ? relativeEntryPoints.ToArray() : [],
            ScanClaims = scansClaims.TryGetValue((int)dataRow["_id"], out var scanClaims) ? scanClaims.ToArray() : [],
        }).ToArray();
    }

    /// <summary>
    /// Retrieves informations about the given resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScan
    /// </remarks>
    public ScanInformationData GetScanInformation(int scanId)
    {
        // Returns null when the script yields no scan row.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScan",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            return getResourceScans(dataSet).FirstOrDefault();
        }
    }

    #endregion

    #region Resource basic data queries

    /// <summary>
    /// Retrieves the resource count of the given scan from the database
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanResourceCount
    /// </remarks>
    public int GetResourceCount(int scanId)
    {
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanResourceCount",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            // Returns 0 unless the result is exactly one table, one row and one column.
            return dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1 && dataSet.Tables[0].Rows[0].ItemArray.Length == 1
                ? (int)dataSet.Tables[0].Rows[0][0]
                : 0;
        }
    }

    /// <summary>
    /// Retrieves all root resources of the given scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public ResourceData[] ReadRootResources(int scanId)
    {
        // Matches resources with parent id 0 in the resources and uris sections and switches all
        // others off with "1 = 0". All parts are loaded, and rows are ordered by uri ascending.
        return getResources(scanId, CompleteResultType, 0, int.MaxValue,
                ResourcePartAll, "R.[_parent_id] = 0",
                "R.[_parent_id] = 0", "1 = 0", "1 = 0", "1 = 0", "1 = 0", "1 = 0", "RU.[_uri] ASC")
            .GetResources();
    }

    /// <summary>
    /// Retrieves the resources with the provided ids in the given scan
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="objectIds">Resource ids</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public ResourceData[] ReadResources(int scanId, int[] objectIds)
    {
        // The ids are joined into an IN list, for example [4, 9, 12] → "R.[_id] IN (4, 9, 12)",
        // used for both the resource and the uri section.
        return getResources(scanId, CompleteResultType, 0, int.MaxValue,
                ResourcePartAll,
                $"R.[_id] IN ({string.Join(", ", objectIds)})", $"R.[_id] IN ({string.Join(", ", objectIds)})", "1 = 0", "1 = 0", "1 = 0",
                "1 = 0", "1 = 0", "RU.[_uri] ASC")
            .GetResources();
    }

    /// <summary>
    /// Retrieves the children of the given resource in the given scan
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="parentObjectId">Resource id of the parent object</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public ResourceData[] ReadChildrenResources(int scanId, int parentObjectId)
    {
        // Same request as ReadRootResources, but filtered to the given parent id.
        return getResources(scanId, CompleteResultType, 0, int.MaxValue,
                ResourcePartAll, $"R.[_parent_id] = {
                    parentObjectId
                }",
                $"R.[_parent_id] = {parentObjectId}", "1 = 0", "1 = 0", "1 = 0", "1 = 0", "1 = 0", "RU.[_uri] ASC")
            .GetResources();
    }

    /// <summary>
    /// Retrieves direct children of the given resource as well as their children
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="parentObjectId">Resource id of the parent object</param>
    /// <param name="depth">Depth (default 1 means only children, 2 children and their children ...)</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public ResourceCollectionData ReadChildrenResourceCollection(int scanId, int parentObjectId, int depth = 1)
    {
        // Uses the hierarchy sections. Depth becomes a maximum level distance of depth - 1, never
        // below 0: depth 1 → 0 (direct children only), depth 3 → 2, and depth 0 or negative also →
        // 0.
        return getResources(scanId, QueryModeHierarchy, 0, int.MaxValue,
            ResourcePartAll, "1 = 0", "1 = 0", "1 = 0", "1 = 0", "1 = 0",
            $"H.[_parent_id] = {parentObjectId}", $"H.[_parent_id] = {parentObjectId} AND R.[_level] - H.[_level] <= {Math.Max(0, depth - 1)}", "RU.[_uri] ASC");
    }

    /// <summary>
    /// Retrieves the number of root resources matching the query in the given time range
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public int GetQueryRootResourceCount(DateTime oldestScanTime, DateTime newestScanTime,
        StorageQueryData query)
    {
        // The count is taken after paging, since getRootResources applies query.Paging to its
        // result.
        return getRootResources(oldestScanTime, newestScanTime, query).Length;
    }

    /// <summary>
    /// Sends a valid query result as ordered response data with all root resources available on the database
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public bool QueryRootResources(DateTime oldestScanTime, DateTime newestScanTime, StorageQueryData query,
        Guid queryId)
    {
        // The roots are computed synchronously and handed to
        // ServiceManager.SendStorageQueryResults with the query id. That call's result is
        // returned.
        var results = getRootResources(oldestScanTime, newestScanTime, query);
        return ServiceManager.SendStorageQueryResults(queryId, results, 100);
    }

    /// <summary>
    /// Retrieves the number of available resources of the given scan and parent resource
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResourceCount
    /// </remarks>
    public int GetQueryChildrenResourceCount(int scanId, int parentResourceId,
        StorageQueryData query)
    {
        // The caller's query is replaced in place by an AND of a parent-id filter and the original
        // query. The passed StorageQueryData carries the wrapped query afterwards.
        query.Query = new QueryData
        {
            Operation = QueryOperationAnd,
            FirstOperand = new QueryData { Operation = QueryOperationResourceParentId, Name = "ResourceParentId", Value = parentResourceId.ToString() },
            SecondOperand = query.Query,
        };

        // The count goes through the generic query path, which turns the parent-id operation into
        // SQL via MsSqlResourceQueryProcessor.
        return GetQueryResourceCount(scanId, query);
    }

    /// <summary>
    /// Sends a valid query result as ordered response data with all children resources of the given scan and parent resource available on
    /// the database
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public bool QueryChildrenResources(int scanId, int parentResourceId, StorageQueryData query, Guid queryId)
    {
        // Wraps query.Query in place in the same way as GetQueryChildrenResourceCount.
        query.Query = new QueryData
        {
            Operation = QueryOperationAnd,
            FirstOperand = new QueryData { Operation = QueryOperationResourceParentId, Name = "ResourceParentId", Value = parentResourceId.ToString() },
            SecondOperand = query.Query,
        };

        // Children are always queried with all resource parts.
        return QueryResources(scanId, ResourcePartAll, query, queryId);
    }

    #endregion

    #region Resource complex data queries

    /// <summary>
    /// Retrieves the number of available resources of the given scan and query result
    /// </summary>
    /// <returns>The number of resources available for the given query</returns>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResourceCount
    /// </remarks>
    public int GetQueryResourceCount(int scanId, StorageQueryData query)
    {
        // The processor translates the query tree into a mode and SQL condition fragments.
        var queryProcessor = new MsSqlResourceQueryProcessor();
        var msSqlQueryResult = (MsSqlResourceQueryResult)queryProcessor.ProcessQuery(query.Query);

        // The scan flag bits are cleared from the mode before it is compared. Example: mode 0xC003
        // & ~0xC000 → 3.
        var queryMode = msSqlQueryResult.Mode & ~ResourceScanFlagsAll;
        // Without paging, counting starts at index 0 with no upper limit.
        var queryFirstResultIndex = query.Paging?.StartIndex ?? 0;
        var queryMaxResultCount = query.Paging?.Count ?? int.MaxValue;
        // The resources section is used only for mode 1, the uris section for modes up to 3, and
        // the hierarchy sections for modes up to 7. Example: mode 4 passes "1 = 0" for resources
        // and uris but keeps both hierarchy fragments. Any mode above 7 matches nothing.
        return getResourceCount(scanId, queryMode, queryFirstResultIndex, queryMaxResultCount,
            queryMode == QueryModeUri ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
            queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
            "1 = 0", "1 = 0", "1 = 0",
            queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyParents.ToSqlValueString() : "1 = 0",
            queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyChildren.ToSqlValueString() : "1 = 0");
    }

    /// <summary>
    /// Sends a valid result for the given scan and query to the query queue
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="resourceParts">Resource parts</param>
    /// <param name="query">Query</param>
    /// <param name="queryId">Query id</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public bool QueryResources(int scanId, int resourceParts, StorageQueryData query, Guid queryId)
    {
        try
        {
            // Translates the query the same way as GetQueryResourceCount, but here the resources
            // section is also filled for modes up to 3.
            var queryProcessor = new MsSqlResourceQueryProcessor();
            var msSqlQueryResult = (MsSqlResourceQueryResult)queryProcessor.ProcessQuery(query.Query);

            var queryMode = msSqlQueryResult.Mode & ~ResourceScanFlagsAll;
            var orderByClause = "RU.[_uri] ASC";
            var queryFirstResultIndex = query.Paging?.StartIndex ?? 0;
            var queryMaxResultCount = query.Paging?.Count ?? int.MaxValue;
            // Batch size is the configured value clamped to 1000–100000 and never larger than the
            // requested count. Examples: config 500 → 1000; config 250000 → 100000; paging count
            // 50 → 50.
            var queryMaxResultCache = Math.Min(queryMaxResultCount,
                Math.Max(1000,
                    Math.Min(100000, applicationConfiguration.GetValue("storages.resources.maxQueryResourcesCount", 10000))));

            // Only ResourceUri, ResourceName and ResourceId change the order. Any other name keeps
            // the default uri order, in the requested direction or not at all.
            if (query.Sorting != null)
            {
                var direction = query.Sorting.Direction == SortDescending ? "DESC" : "ASC";
                switch (query.Sorting.Name)
                {
                    case "ResourceUri":
                        orderByClause = "R.[_uri_order] " + direction;
                        break;
                    case "ResourceName":
                        orderByClause = "R.[_name] " + direction;
                        break;
                    case "ResourceId":
                        orderByClause = "R.[_id] " + direction;
                        break;
                }
            }

            // The first batch is read synchronously, so the return value can tell whether anything
            // was found before streaming starts.
            var results = getResources(scanId, queryMode, queryFirstResultIndex, queryMaxResultCache, resourceParts,
                queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                "1 = 0", "1 = 0", "1 = 0",
                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyParents.ToSqlValueString() : "1 = 0",
                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyChildren.ToSqlValueString() : "1 = 0", orderByClause);

            // true is returned only when the first batch is non-empty. An empty result, or an
            // exception before streaming, returns false.
            if (results.GetResourceCount() > 0)
            {
                // The remaining work runs after this method has returned, so exceptions thrown
                // inside it are not caught by the surrounding try.
                threadPool.QueueUserWorkItem<object>(_ =>
                {
                    // Results go to the queue named by the query id. The stream is disposed when
                    // streaming ends.
                    using (var queryResultsResponse = new QueueSenderStream<ResourceData>(ServiceManager, queryId.ToString(), 5))
                    {
                        var totalCount = 0;

                        while (true)
                        {
                            // Each batch is cut into chunks of 100. Example: 250 resources →
                            // writes of 100, 100 and a final buffer of 50.
                            var resources = results.GetResources();
                            var resourceWriteBuffer = new ResourceData[100];

                            var resourcePosition = 0;
                            while (resourcePosition < resources.Length)
                            {
                                // Only the last, shorter chunk gets a smaller buffer, so
                                // Array.Copy never reads past the end of the batch.
                                if ((resourcePosition + resourceWriteBuffer.Length) > resources.Length)
                                {
                                    resourceWriteBuffer = new ResourceData[resources.Length - resourcePosition];
                                }

                                Array.Copy(resources, resourcePosition, resourceWriteBuffer, 0, resourceWriteBuffer.Length);
                                queryResultsResponse.Write(resourceWriteBuffer);
                                totalCount += resourceWriteBuffer.Length;

                                resourcePosition += resourceWriteBuffer.Length;
                            }

                            // Streaming stops once the requested count is reached, or when a batch
                            // comes back smaller than the batch size, which means no rows are
                            // left.
                            if (totalCount >= queryMaxResultCount || results.GetResourceCount() < queryMaxResultCache)
                            {
                                break;
                            }

                            // Get further results
                            queryFirstResultIndex += results.GetResourceCount();
                            // Example with count 25000 and batch size 10000: after two batches
                            // totalCount is 20000, the next start index is 20000, and the batch
                            // size shrinks to min(5000, 10000) = 5000, after which totalCount
                            // reaches 25000 and the loop ends.
                            queryMaxResultCache = Math.Min(queryMaxResultCount - totalCount, queryMaxResultCache);
                            // Each later batch repeats the first request with the advanced start
                            // index and the reduced size.
                            results = getResources(scanId, queryMode, queryFirstResultIndex, queryMaxResultCache, resourceParts,
                                queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                                queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                                "1 = 0", "1 = 0", "1 = 0",
                                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyParents.ToSqlValueString() : "1 = 0",
                                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyChildren.ToSqlValueString() : "1 = 0", orderByClause);
                        }

                        // Logs the total number of resources written to the queue.
                        LogDebug($"No more query results ({totalCount} resources found)");
                    }
                }, null);

                return true;
            }
        }
        catch (Exception e)
        {
            // Only failures before streaming land here and are logged, after which false is
            // returned.
            LogError(e.ToString());
        }

        return false;
    }

    /// <summary>
    /// Sends a valid result for the given scan and query to the query queue
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="query">Query</param>
    /// <param name="queryId">Query id</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getResources
    /// </remarks>
    public bool QueryResourceReferences(int scanId, StorageQueryData query, Guid queryId)
    {
        try
        {
            var queryProcessor = new MsSqlResourceQueryProcessor();
            var msSqlQueryResult = (MsSqlResourceQueryResult)queryProcessor.ProcessQuery(query.Query);

            var queryMode = msSqlQueryResult.Mode & ~ResourceScanFlagsAll;
            var queryFirstResultIndex = query.Paging?.StartIndex ?? 0;
            var queryMaxResultCount = query.Paging?.Count ?? int.MaxValue;

            // References are read in a single request using the caller's paging directly, without
            // the batching that QueryResources uses.
            var results = getScanResourceReferences(scanId, queryMode, queryFirstResultIndex, queryMaxResultCount,
                queryMode == QueryModeUri ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                queryMode <= QueryModeUriProperties ? msSqlQueryResult.Where.ToSqlValueString() : "1 = 0",
                "1 = 0", "1 = 0", "1 = 0",
                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyParents.ToSqlValueString() : "1 = 0",
                queryMode <= QueryModeUriPropertiesMessagesHierarchies ? msSqlQueryResult.WhereHierarchyChildren.ToSqlValueString() : "1 = 0",
                "RU.[_uri] ASC");

            if (results.Length > 0)
            {
                // The whole result is already in memory and is streamed in chunks of 100 on the
                // thread pool.
                threadPool.QueueUserWorkItem<object>(_ =>
                {
                    using (var queryResultsResponse = new QueueSenderStream<ResourceReferenceData>(ServiceManager, queryId.ToString(), 5))
                    {
                        var resources = results;
                        var resourceWriteBuffer = new ResourceReferenceData[100];

                        var resourcePosition = 0;
                        while (resourcePosition < resources.Length)
                        {
                            if ((resourcePosition + resourceWriteBuffer.Length) > resources.Length)
                            {
                                resourceWriteBuffer = new ResourceReferenceData[resources.Length - resourcePosition];
                            }

                            Array.Copy(resources, resourcePosition, resourceWriteBuffer, 0, resourceWriteBuffer.Length);
                            queryResultsResponse.Write(resourceWriteBuffer);

                            resourcePosition += resourceWriteBuffer.Length;
                        }
                    }
                }, null);

                return true;
            }
        }
        catch (Exception e)
        {
            LogError(e.ToString());
        }

        return false;
    }

    /// <summary>
    /// Retrieves the number of distinct resource scan warning references in a resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanMessageCount
    /// </remarks>
    public int GetResourceScanWarningCount(int scanId)
    {
        // Counts the scan's messages with warning severity.
        return getScanMessageCount(scanId, WarningMessageSeverity);
    }

    /// <summary>
    /// Retrieves the number of distinct resource scan error references in a resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanMessageCount
    /// </remarks>
    public int GetResourceScanErrorCount(int scanId)
    {
        // Counts the scan's messages with error severity.
        return getScanMessageCount(scanId, ErrorMessageSeverity);
    }

    #endregion

    #region Acl basic data queries

    #region Account reference queries

    /// <summary>
    /// Retrieves the account references of the given scan grouped by system entry point
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanAccountReferences
    /// </remarks>
    public Dictionary<int, AccountReferenceData[]> QueryResourceScanAccountReferences(int scanId)
    {
        // Rows are grouped by system entry point. When the script returns anything other than
        // exactly one table, the result is empty.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanAccountReferences",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            var systemEntryPointAccountReferences = new Dictionary<int, List<AccountReferenceData>>();
            if (dataSet.Tables.Count == 1)
            {
                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    var systemEntryPointId = (int)dataRow["_system_entry_point_id"];
                    if (!systemEntryPointAccountReferences.TryGetValue(systemEntryPointId, out var accountReferences))
                    {
                        accountReferences = [];
                        systemEntryPointAccountReferences.Add(systemEntryPointId, accountReferences);
                    }

                    accountReferences.Add(new AccountReferenceData
                    {
                        Id = (string)dataRow["_reference"],
                        Type = (int)dataRow["_type"],
                        ClaimId = (int)dataRow["_claim_id"],
                    });
                }
            }

            // The per-entry-point lists are turned into arrays for the returned dictionary.
            return systemEntryPointAccountReferences.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());
        }
    }

    #endregion

    #region Acl queries

    /// <summary>
    /// Sends a valid result for the given scan and query to the query queue
    /// </summary>
    /// <param name="scanId">Scan id</param>
    /// <param name="retrieveParentAcl">True = parent acl ids are provided as well, false = full access control list is provided</param>
    /// <param name="query">Query</param>
    /// <param name="queryId">Query id</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanAccessControlLists
    /// </remarks>
    public bool QueryAccessControlLists(int scanId, bool retrieveParentAcl, QueryData query, Guid queryId)
    {
        try
        {
            // ACL queries have their own processor, whose result carries separate SQL fragments
            // for account references, ACLs, ACEs and access rights.
            var queryProcessor = new MsSqlAccessControlListQueryProcessor();
            var msSqlQueryResult = (MsSqlAccessControlListQueryResult)queryProcessor.ProcessQuery(query);

            // Scan flag bits are masked off the mode here as well.
            var queryMode = msSqlQueryResult.Mode & ~ResourceScanFlagsAll;
            // All matching ACLs are loaded at once. Start index 0 and count int.MaxValue disable
            // paging.
            var results = getScanAcls(scanId, queryMode, 0, int.MaxValue, retrieveParentAcl, msSqlQueryResult.WhereAccountReferences,
                msSqlQueryResult.WhereAccessControlLists,
                msSqlQueryResult.WhereAccessControlListEntries, msSqlQueryResult.WhereAccessRights);
            if (results.Length > 0)
            {
                // Streaming works exactly like QueryResourceReferences, in chunks of 100.
                threadPool.QueueUserWorkItem<object>(_ =>
                {
                    using (var queryResultsResponse = new QueueSenderStream<AccessControlListQueryResultData>(ServiceManager, queryId.ToString(), 5))
                    {
                        var resources = results;
                        var resourceWriteBuffer = new AccessControlListQueryResultData[100];

                        var resourcePosition = 0;
                        while (resourcePosition < resources.Length)
                        {
                            if ((resourcePosition + resourceWriteBuffer.Length) > resources.Length)
                            {
                                resourceWriteBuffer = new AccessControlListQueryResultData[resources.Length - resourcePosition];
                            }

                            Array.Copy(resources, resourcePosition, resourceWriteBuffer, 0, resourceWriteBuffer.Length);
                            queryResultsResponse.Write(resourceWriteBuffer);

                            resourcePosition += resourceWriteBuffer.Length;
                        }
                    }
                }, null);

                return true;
            }
        }
        catch (Exception e)
        {
            LogError(e.ToString());
        }

        return false;
    }

    /// <summary>
    /// Retrieves the number of acl ids in the given resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanAclIdCount
    /// </remarks>
    public int GetResourceScanAclIdCount(int scanId)
    {
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanAclIdCount",
                   new Dictionary<string, object> { { "@ScanId", scanId } }))
        {
            // The count comes from the first cell, so the script must return a row.
            return (int)dataSet.Tables[0].Rows[0][0];
        }
    }

    /// <summary>
    /// Retrieves acl ids in the given resource scan
    /// </summary>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getScanAclIds
    /// </remarks>
    public int[] GetResourceScanAclIds(int scanId, int firstIndex = 0, int count = int.MaxValue)
    {
        // Paging is passed through, and by default all ids are returned.
        using (var dataSet = dataBaseCommandExecution.QueryCommand("technologies.getScanAclIds",
                   new Dictionary<string, object> { { "@ScanId", scanId }, { "@FirstIndex", firstIndex }, { "@Count", count } }))
        {
            var result = new List<int>();
            if (dataSet.Tables.Count == 1)
            {
                foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                {
                    var aclId = (int)dataRow[0];
                    // Ids of 0 or less are not returned.
                    if (aclId > 0)
                    {
                        result.Add(aclId);
                    }
                }
            }

            return result.ToArray();
        }
    }

    #endregion

    #endregion

    #region Account related queries

    /// <summary>
    /// Queries all resources accessible by an account
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="commonAccountReferences">Common account references</param>
    /// <param name="useDomainUsers">True = include domain users, false = only the given account and common account references</param>
    /// <param name="onlyChangedAclResources">Only changed acl resources</param>
    /// <param name="rootResources">Storage search roots</param>
    /// <param name="maxLevel">Max relative subresource depths to search for the given roots</param>
    /// <param name="firstIndex">First result index</param>
    /// <param name="count">Max result count</param>
    /// <param name="queryId">Query id</param>
    /// <remarks>
    /// Executing DB-Scripts:
    /// - getAccountAccessibleResources
    /// </remarks>
    public bool QueryAccountAccessibleResources(AccountData account, AccountReferenceData[] commonAccountReferences,
        bool useDomainUsers, bool onlyChangedAclResources, ResourceData[] rootResources, int maxLevel, int firstIndex, int count, Guid queryId)
    {
        // The query is streamed through a data reader instead of being buffered. MaxLevel adds the
        // requested depth to each root's depth in 64-bit arithmetic and caps it at int.MaxValue;
        // for example, root depth 3 with maxLevel int.MaxValue gives 2147483650, which is capped
        // to 2147483647.
        var result = dataBaseCommandExecution.QueryStreamCommand("technologies.getAccountAccessibleResources",
            new Dictionary<string, object>
            {
                { "@AccountId", account.Id },
                {
                    "@CommonAccountReferences", commonAccountReferences.Select(ar => new InputAccountReferenceData
                    {
                        Reference = ar.Id,
                        Type = ar.Type,
                        ClaimId = ar.ClaimId,
                        Hash = GetAccountReferenceHash(ar)
                    }).ToArray()
                },
                { "@ScanResources", rootResources.Select(r => new InputResourceRangeData { ScanId = r.ScanId, LeftBower = r.LeftBower, RightBower = r.RightBower, MaxLevel = (int)Math.Min(Convert.ToInt64(int.MaxValue), Convert.ToInt64(r.Depth) + Convert.ToInt64(maxLevel)) }).ToArray() },
                { "@OnlyChangedAclResources", onlyChangedAclResources },
                { "@AccountReadTimeTicks", account.ReadTime.Ticks },
                { "@UseCommonDomainUsers", useDomainUsers }, { "@FirstIndex", firstIndex }, { "@Count", count },
            });

        // Check for data
        if (result.Read())
        {
            // The first row has already been read by the check above, and the reader is passed as
            // work item state. From here on the work item owns it and disposes it in finally.
            threadPool.QueueUserWorkItem(dr =>
            {
                try
                {
                    var accessRightCategories = GetAccessRightCategories();
                    using (var queryResultsResponse = new QueueSenderStream<AccountAccessibleResourceData>(ServiceManager, queryId.ToString(), 5))
                    {
                        var flushBuffer = new List<AccountAccessibleResourceData>();
                        var aceBuffer = new List<AccountAccessibleAceData>();
                        AccountAccessibleResourceData lastResource = null;

                        do
                        {
                            // Fetch sort information
                            var resourceScanId = (int)dr["_resource_scan_id"];
                            // Rows must arrive grouped by scan, resource and technology. A
                            // resource that reappears after a different one starts a second result
                            // entry.
                            var resourceId = (int)dr["_resource_id"];
                            var technologyId = (int)dr["_resource_technology_id"];
                            // Each row looks up the connector of its technology. Its access right
                            // connector calculates the ACE category, and its resource connector
                            // normalizes the uri.
                            var connector = technologyConnectorRegistry.GetTechnologyConnector(technologyId);
                            var accessRightConnector = connector.AccessRightConnector;
                            var resourceConnector = connector.ResourceConnector;

                            // Build result
                            if (lastResource == null || lastResource.ResourceScanId != resourceScanId || lastResource.ResourceId != resourceId ||
                                lastResource.ResourceTechnologyId != technologyId)
                            {
                                // Assign data
                                if (lastResource != null)
                                {
                                    // Sort account aces according to technology type
                                    var lastAccessRightConnector = technologyConnectorRegistry.GetTechnologyConnector(lastResource.ResourceTechnologyId).AccessRightConnector;
                                    // The comparer is called with its arguments swapped, so ACEs
                                    // end up in the reverse of CompareAccessRights' order before
                                    // being attached to the completed resource.
                                    aceBuffer.Sort((ace1, ace2) => lastAccessRightConnector.CompareAccessRights(ace2.Ace, ace1.Ace));
                                    lastResource.AccountAces = aceBuffer.ToArray();
                                    aceBuffer.Clear();

                                    // Move the completed resource to the flush buffer
                                    flushBuffer.Add(lastResource);

                                    // Completed resources are written in groups of 100. The group
                                    // under construction stays buffered until the end.
                                    if (flushBuffer.Count >= 100)
                                    {
                                        queryResultsResponse.Write(flushBuffer.ToArray());
                                        flushBuffer.Clear();
                                    }
                                }

                                // A new result entry starts with the current row. Its ACEs are
                                // collected until the next row of a different resource.
                                lastResource = new AccountAccessibleResourceData
                                {
                                    ResourceScanId = resourceScanId,
                                    ResourceId = resourceId,
                                    ResourceTechnologyId = technologyId,
                                    ResourceType = (int)dr["_resource_type"],
                                    ResourceName = CastValue<string>(dr["_resource_name"]),
                                    ResourceUri = resourceConnector.GetNormalUri(CastValue<string>(dr["_resource_uri"])),
                                    ResourceAclFlags = (long)dr["_resource_acl_flags"],
                                };
                            }

                            // Add ace data
                            var aceData = new AccountAccessibleAceData
                            {
                                AccountId = (int)dr["_account_id"],
                                AccountName = CastValue<string>(dr["_account_name"]),
                                IsDirect = (bool)dr["_account_is_direct"],
                                IsCommon = (bool)dr["_account_is_common"],
                                Ace = new AccessControlListEntryData
                                {
                                    AccountReference = new AccountReferenceData
                                    {
                                        Id = CastValue<string>(dr["_ace_account_reference"]),
                                        Type = (int)dr["_ace_account_reference_type"],
                                        ClaimId = (int)dr["_ace_account_reference_claim_id"],
                                    },
                                    Rights = CastValue<string>(dr["_ace_right_text"]),
                                    AccessMask = ((long)dr["_ace_right_mask"]).ToString(),
                                    AccessType = 0,
                                    Purpose = 0,
                                    HierarchyFlags = (byte)dr["_ace_hierarchy_flags"],
                                    IsInherited = (bool)dr["_ace_is_inherited"],
                                    ExtendedProperties = objectSerializer.Deserialize<Dictionary<string, string>>((string)dr["_ace_right_properties"]),
                                },
                            };

                            // The category is calculated for every row, using the access right
                            // categories loaded once at the start of the work item.
                            aceData.Ace.AccessRightCategoryId =
                                accessRightConnector.CalculateCategory(accessRightCategories, aceData.Ace);

                            // lastResource is set whenever the buffer holds ACEs, since every row
                            // either starts or continues a resource.
                            aceBuffer.Add(aceData);
                        } while (dr.Read());

                        // Add last account data
                        if (aceBuffer.Count > 0)
                        {
                            // Sort account aces according to technology type
                            var accessRightConnector = technologyConnectorRegistry.GetTechnologyConnector(lastResource.ResourceTechnologyId).AccessRightConnector;
                            // The final resource gets the same reversed sort as the earlier ones.
                            aceBuffer.Sort((ace1, ace2) => accessRightConnector.CompareAccessRights(ace2.Ace, ace1.Ace));
                            lastResource.AccountAces = aceBuffer.ToArray();
                            flushBuffer.Add(lastResource);
                            // Remaining buffered resources, including the last one, are written in
                            // one final call.
                            queryResultsResponse.Write(flushBuffer.ToArray());
                        }
                    }
                }
                finally
                {
                    // The reader is disposed even when building or sending the results throws.
                    dr.Dispose();
                }
            }, result);
            return true;
        }

        // With no rows, the reader is disposed here and false tells the caller that nothing will
        // be streamed.
        result.Dispose();
        return false;
    }

    #endregion

    #endregion

    #endregion
}
