/*
 * Holds scanned resources in a deduplicated, ID-indexed form. Account references, ACEs and ACLs
 * are each stored once under an integer ID taken from one shared counter and grouped into buckets
 * by hash, while each resource keeps only its ACL ID. Adding a resource clones it, interns its ACL
 * (which interns the owner and the ACEs first), strips the nested objects and records its
 * parent-child link. A URI key set rejects resources already added. Readers rebuild full objects
 * from the indexes on demand, subset extraction copies only the entries a subset needs, and
 * merging another collection remaps its IDs in a fixed order: account references, ACEs, ACLs, then
 * resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using welvanix.core.framework.data;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.security;
using Newtonsoft.Json;

namespace welvanix.technologies.core.data.scanner;

/// <summary>
/// Writes go through AddResource(s), AddResourceCollection and Clear, and each of these throws
/// AccessViolationException when readOnly is set. The GetAll methods return the internal
/// dictionaries themselves, so callers see live data rather than snapshots.
/// </summary>
public sealed class ResourceCollectionData
{
  /// <summary>
  /// Ace is stored with its AccountReference set to null, and AccountReferenceId points into
  /// accountReferences instead. Hash is the aceComparer hash of the full ACE, taken before the
  /// reference was removed, and mergeAces reuses it to find the bucket.
  /// </summary>
  public sealed class IndexedAceData
  {
    public AccessControlListEntryData Ace { get; set; }
    public int AccountReferenceId { get; set; }
    public int Hash { get; set; }
  }

  /// <summary>
  /// Acl is stored with its owner and ACE list set to null. OwnerId is 0 when there is no owner,
  /// and AceIds is null when the source Aces was null. AclJson is the JSON of the complete ACL
  /// taken before stripping: it is the equality key, and its string hash is the bucket key.
  /// </summary>
  public sealed class IndexedAclData
  {
    public AccessControlListData Acl { get; set; }
    public int OwnerId { get; set; }
    public int[] AceIds { get; set; }
    public string AclJson { get; set; }
  }

  /// <summary>
  /// Resource is stored with Acl set to null; AclId is 0 when the resource had no ACL.
  /// </summary>
  public sealed class IndexedResourceData
  {
    public ResourceData Resource { get; set; }
    public int AclId { get; set; }
  }

  /// <summary>
  /// Rough in-memory size estimate, built from character counts plus fixed per-entry overheads and
  /// changed only through Interlocked.
  /// </summary>
  private long byteCount;
  /// <summary>
  /// Keys are "SystemEntryPointId/Uri"; the bool value is always false and only the key's presence
  /// matters. This set is not serialized, so onDeserialized rebuilds it.
  /// </summary>
  [JsonIgnore] private readonly ConcurrentDictionary<string, bool> addedUris = new();

  [JsonProperty] private bool readOnly;
  [JsonIgnore] private readonly AccountReferenceEqualityComparer accountReferenceComparer = new();
  [JsonIgnore] private readonly AccessControlListEntryEqualityComparer aceComparer = new();
  /// <summary>
  /// Shared source of IDs for account references, ACEs and ACLs. Interlocked.Increment returns the
  /// new value, so with the initial 1 the first ID issued is 2. It is not serialized and is
  /// restored after load.
  /// </summary>
  [JsonIgnore] private int nextId = 1;

  /// <summary>
  /// Maps a comparer hash to every account reference ID with that hash. Each list is locked while
  /// it is searched or appended to.
  /// </summary>
  [JsonProperty]
  private readonly ConcurrentDictionary<int, List<int>> hashAccountReferenceIds = new();

  [JsonProperty]
  private readonly ConcurrentDictionary<int, AccountReferenceData> accountReferences = new();

  /// <summary>
  /// Hash buckets for ACE IDs, keyed by the stored IndexedAceData.Hash.
  /// </summary>
  [JsonProperty] private readonly ConcurrentDictionary<int, List<int>> hashAceIds = new();

  [JsonProperty] private readonly ConcurrentDictionary<int, IndexedAceData> aces = new();

  /// <summary>
  /// Hash buckets for ACL IDs, keyed by AclJson.GetHashCode().
  /// </summary>
  [JsonProperty] private readonly ConcurrentDictionary<int, List<int>> hashAclIds = new();

  [JsonProperty] private readonly ConcurrentDictionary<int, IndexedAclData> acls = new();

  /// <summary>
  /// Keyed by the resource's own ResourceId, not by nextId.
  /// </summary>
  [JsonProperty] private readonly ConcurrentDictionary<int, IndexedResourceData> resources = new();

  /// <summary>
  /// Maps a parent ResourceId to the child ResourceIds in insertion order. A parent entry may exist
  /// even when the parent resource itself is not stored.
  /// </summary>
  [JsonProperty]
  private readonly ConcurrentDictionary<int, List<int>> resourceChildrenIds = new();

  /// <summary>
  /// Entry 0 is a null placeholder, so OwnerId, AccountReferenceId or AclId 0 resolves to null
  /// instead of throwing.
  /// </summary>
  public ResourceCollectionData(bool readOnly = false)
  {
    accountReferences[0] = null;
    acls[0] = null;
    this.readOnly = readOnly;
  }

  /// <summary>
  /// Raising nextId to the highest stored key makes the next Increment issue key+1, which avoids
  /// reusing an ID. Resource IDs are not included because they do not come from the counter.
  /// </summary>
  [OnDeserialized]
  private void onDeserialized(StreamingContext context)
  {
    foreach (var key in accountReferences.Keys.Concat(aces.Keys).Concat(acls.Keys))
      nextId = Math.Max(nextId, key);
    foreach (var indexedResource in resources.Values)
      addedUris[getResourceUriKey(indexedResource.Resource)] = false;
  }

  /// <summary>
  /// Truncated to int; this is only an estimate.
  /// </summary>
  public int GetApproximatelyByteCount()
  {
    return (int)Interlocked.Read(ref byteCount);
  }

  /// <summary>
  /// nextId is not reset, so IDs issued after Clear keep rising. The two placeholder entries are
  /// put back because lookups rely on them.
  /// </summary>
  public void Clear()
  {
    if (readOnly)
      throw new AccessViolationException("This object is readonly!");

    addedUris.Clear();

    hashAccountReferenceIds.Clear();
    accountReferences.Clear();

    hashAceIds.Clear();
    aces.Clear();

    hashAclIds.Clear();
    acls.Clear();

    resources.Clear();
    resourceChildrenIds.Clear();

    accountReferences[0] = null;
    acls[0] = null;

    Interlocked.Exchange(ref byteCount, 0);
  }

  /// <summary>
  /// Returns false when a resource with the same entry point and URI was already added.
  /// </summary>
  public bool AddResource(ResourceData resource)
  {
    if (readOnly)
      throw new AccessViolationException("This object is readonly!");

    return addResource(resource);
  }

  /// <summary>
  /// The per-resource result is discarded, so duplicates are skipped silently.
  /// </summary>
  public void AddResources(ResourceData[] resources)
  {
    if (readOnly)
      throw new AccessViolationException("This object is readonly!");

    foreach (var resource in resources)
      addResource(resource);
  }

  /// <summary>
  /// The return value is this collection's total resource count after the merge, not the number of
  /// resources added. Mapping 0 to 0 lets null owners, account references and ACLs pass through
  /// unchanged.
  /// </summary>
  public int AddResourceCollection(ResourceCollectionData other)
  {
    if (readOnly)
      throw new AccessViolationException("This object is readonly!");

    // Change every single account reference ID, ACE ID, ACL ID and resource ID in the given
    // collection while moving.
    Dictionary<int, int> idMapping = new() { { 0, 0 } };

    // The order matters: ACE merging reads the account reference mappings, and ACL merging reads
    // both owner and ACE mappings. Calling them out of order makes the idMapping lookups throw
    // KeyNotFoundException.
    mergeAccountReferences(other, idMapping);
    mergeAces(other, idMapping);
    mergeAcls(other, idMapping);

    // Update the resources.
    return mergeResources(other, idMapping);
  }

  /// <summary>
  /// Includes key 0, which maps to null, because getAccessControlList(0) returns null.
  /// </summary>
  public Dictionary<int, AccessControlListData> GetAccessControlLists()
  {
    return acls.Keys.ToDictionary(id => id, id => getAccessControlList(id));
  }

  public int GetResourceCount()
  {
    return resources.Count;
  }

  /// <summary>
  /// Root means ParentResourceId == 0. Results are rebuilt objects sorted by URI.
  /// </summary>
  public ResourceData[] GetRootResources()
  {
    return getResources(resources.Values.Where(indexedResource => indexedResource.Resource.ParentResourceId == 0));
  }

  /// <summary>
  /// The new collection shares the indexed objects with this one instead of copying them.
  /// </summary>
  public ResourceCollectionData GetRootResourceCollection()
  {
    return getResourceCollection(resources.Values.Where(indexedResource => indexedResource.Resource.ParentResourceId == 0));
  }

  public ResourceData[] GetResources()
  {
    return getResources(resources.Values);
  }

  /// <summary>
  /// resourceIds.Contains is a linear scan, so the cost grows with both array lengths.
  /// </summary>
  public ResourceData[] GetResources(int[] resourceIds)
  {
    return getResources(resources.Values.Where(indexedResource => resourceIds.Contains(indexedResource.Resource.ResourceId)));
  }

  public ResourceCollectionData GetResourceCollection(int[] resourceIds)
  {
    return getResourceCollection(resources.Values.Where(indexedResource => resourceIds.Contains(indexedResource.Resource.ResourceId)));
  }

  /// <summary>
  /// Depth 0 gives only direct children, because recursion needs depth &gt; 1; folders are always
  /// included.
  /// </summary>
  public ResourceData[] GetDirectChildrenResources(int parentResourceId, bool includeDocuments)
  {
    return getResources(getChildrenResources(parentResourceId, 0, true, includeDocuments));
  }

  /// <summary>
  /// Depth 1 or less returns direct children only. Depth 2 adds the children of each folder child,
  /// and depth 3 goes one level further along folder chains.
  /// </summary>
  public ResourceCollectionData GetChildrenResourceCollection(int parentResourceId, int depth)
  {
    return getResourceCollection(getChildrenResources(parentResourceId, depth, true, true));
  }

  public ConcurrentDictionary<int, AccountReferenceData> GetAllAccountReferences()
  {
    return accountReferences;
  }

  /// <summary>
  /// With fullAces false, this returns the live dictionary, whose Ace objects have a null
  /// AccountReference. With true, it builds a new dictionary whose ACEs are rebuilt with their
  /// account references.
  /// </summary>
  public ConcurrentDictionary<int, IndexedAceData> GetAllIndexedAces(bool fullAces = false)
  {
    if (!fullAces)
      return aces;

    ConcurrentDictionary<int, IndexedAceData> tmp = new();
    foreach (var kvp in aces)
      tmp[kvp.Key] = new IndexedAceData
      {
        AccountReferenceId = kvp.Value.AccountReferenceId,
        Hash = kvp.Value.Hash,
        Ace = getAccessControlListEntry(kvp.Key)
      };

    return tmp;
  }

  public ConcurrentDictionary<int, IndexedAclData> GetAllIndexedAcls()
  {
    return acls;
  }

  public ConcurrentDictionary<int, IndexedResourceData> GetAllIndexedResources()
  {
    return resources;
  }

  public ConcurrentDictionary<int, List<int>> GetAllResourceChildrenIds()
  {
    return resourceChildrenIds;
  }

  /// <summary>
  /// Skips the placeholder ID 0.
  /// </summary>
  public int[] GetAclIds()
  {
    return [.. acls.Keys.Where(id => id > 0)];
  }

  //
  // Private helper methods
  //

  private string getResourceUriKey(ResourceData resource)
  {
    // For example, SystemEntryPointId 3 and Uri "a/b" give "3/a/b".
    return $"{resource.SystemEntryPointId}/{resource.Uri}";
  }

  /// <summary>
  /// Null maps to the placeholder 0. Otherwise the bucket is searched under its lock, so concurrent
  /// callers with equal references receive one shared ID instead of two.
  /// </summary>
  private int addAccountReference(AccountReferenceData accountReference)
  {
    if (accountReference == null)
      return 0;

    var hash = accountReferenceComparer.GetHashCode(accountReference);
    // GetOrAdd returns the single stored list to all racing callers, so everyone locks the same
    // object.
    var ids = hashAccountReferenceIds.GetOrAdd(hash, h => []);

    lock (ids)
    {
      foreach (var id in ids)
        if (accountReferenceComparer.Equals(accountReferences[id], accountReference))
          return id;

      var accountReferenceId = Interlocked.Increment(ref nextId);
      accountReferences[accountReferenceId] = accountReference;
      ids.Add(accountReferenceId);

      Interlocked.Add(ref byteCount, accountReference.Id.Length * 2 + 4 + 4 + 50);

      return accountReferenceId;
    }
  }

  /// <summary>
  /// Stored ACEs have no account reference, while the incoming ACE does. Each candidate therefore
  /// gets its reference put back only for the comparison and has it cleared again on both paths.
  /// This in-place change happens under the bucket lock.
  /// </summary>
  private int addAce(AccessControlListEntryData ace)
  {
    var hash = aceComparer.GetHashCode(ace);
    var ids = hashAceIds.GetOrAdd(hash, h => []);

    lock (ids)
    {
      foreach (var id in ids)
      {
        var tmpAce = aces[id];

        // Temporarily set the account reference of the ACE to check.
        tmpAce.Ace.AccountReference = accountReferences[tmpAce.AccountReferenceId];

        if (aceComparer.Equals(aces[id].Ace, ace))
        {
          // Reset the account reference of the indexed ACE and return.
          tmpAce.Ace.AccountReference = null;
          return id;
        }

        // Reset the account reference of the indexed ACE.
        tmpAce.Ace.AccountReference = null;
      }

      // The ACE ID is taken before its account reference is interned, so a new account reference
      // gets a higher ID than its ACE.
      var aceId = Interlocked.Increment(ref nextId);
      var accountReferenceId = addAccountReference(ace.AccountReference);
      // The incoming ACE object itself is stripped and stored. On the addResource path this is the
      // cloned copy.
      ace.AccountReference = null!;
      ids.Add(aceId);
      aces[aceId] = new IndexedAceData
      {
        AccountReferenceId = accountReferenceId,
        Ace = ace,
        Hash = hash
      };

      // String fields count 2 bytes per character, plus a fixed 117 bytes of overhead.
      Interlocked.Add(
        ref byteCount,
        (ace.Rights?.Length ?? 0) * 2 + (ace.AccessMask?.Length ?? 0) * 2 + 4 + 5 + 4 + 4 + 100
      );
      return aceId;
    }
  }

  /// <summary>
  /// Equality is an exact ordinal match of the full JSON, owner and ACEs included, so two ACLs that
  /// differ only in ACE order get different IDs.
  /// </summary>
  private int addAcl(AccessControlListData acl)
  {
    if (acl == null)
      return 0;

    var aclJson = JsonConvert.SerializeObject(acl);
    var hash = aclJson.GetHashCode();
    var ids = hashAclIds.GetOrAdd(hash, h => []);

    lock (ids)
    {
      foreach (var id in ids)
        if (string.Equals(acls[id].AclJson, aclJson, StringComparison.Ordinal))
          return id;

      // The owner is interned before the ACEs, and AceIds keeps the ACL's ACE order. An ACE listed
      // twice yields the same ID twice.
      var aclId = Interlocked.Increment(ref nextId);
      var ownerId = addAccountReference(acl.OwnerAccountReference);

      List<int> aceIds = null;
      if (acl.Aces != null)
      {
        aceIds = [];
        foreach (var ace in acl.Aces)
          aceIds.Add(addAce(ace));
      }

      // Stripping happens only after interning, so the stored Acl keeps just its scalar fields;
      // getAccessControlList rebuilds the rest.
      acl.OwnerAccountReference = null;
      acl.Aces = null;

      ids.Add(aclId);
      acls[aclId] = new IndexedAclData
      {
        OwnerId = ownerId,
        AceIds = aceIds?.ToArray(),
        Acl = acl,
        AclJson = aclJson
      };

      Interlocked.Add(ref byteCount, 79);
      return aclId;
    }
  }

  /// <summary>
  /// Clones the resource, interns its ACL, stores it and links it to its parent.
  /// </summary>
  private bool addResource(ResourceData resource)
  {
    var added = false;
    // The factory sets added when the key was not yet present. A key already in the set leaves
    // added false, and the resource is skipped.
    addedUris.GetOrAdd(getResourceUriKey(resource), uri =>
    {
      added = true;
      return false;
    });
    if (!added)
      return false;

    // Create a copy of the resource to avoid modifying the original one.
    var clone = JsonConvert.DeserializeObject<ResourceData>(JsonConvert.SerializeObject(resource));
    // If deserialization yields null, the caller's object itself is stored and stripped.
    resource = clone ?? resource;

    // Add the ACL object first.
    var aclId = addAcl(resource.Acl);
    // Only the ACL ID is kept; getResource re-attaches a rebuilt ACL.
    resource.Acl = null;

    // Now add the resource itself to the collection.
    resources[resource.ResourceId] = new IndexedResourceData
    {
      Resource = resource,
      AclId = aclId
    };

    // Strings count 2 bytes per character, and lists count their serialized JSON length times 2,
    // plus 196 fixed bytes.
    Interlocked.Add(
      ref byteCount,
      (resource.Uri?.Length ?? 0) * 2 +
      (resource.Name?.Length ?? 0) * 2 +
      (resource.Description?.Length ?? 0) * 2 +
      (resource.Errors?.Sum(msg => JsonConvert.SerializeObject(msg).Length * 2) ?? 0) +
      (resource.Warnings?.Sum(msg => JsonConvert.SerializeObject(msg).Length * 2) ?? 0) +
      (resource.Properties?.Sum(prop => JsonConvert.SerializeObject(prop).Length * 2) ?? 0) +
      (resource.SkippedParentNames?.Sum(skippedParentName => skippedParentName.Length * 2) ?? 0) +
      36 + 40 + 120
    );

    // Add the child ID if the resource has a parent.
    if (resource.ParentResourceId <= 0)
      return true;

    // The parent may not be stored yet; the link is kept anyway. The lock is needed because
    // threads may append to the same parent's list.
    var ids = resourceChildrenIds.GetOrAdd(resource.ParentResourceId, id => []);

    lock (ids)
      ids.Add(resource.ResourceId);

    return true;
  }

  /// <summary>
  /// Walks the other collection's buckets. Both collections use the same comparer, so the other's
  /// hash key finds the matching local bucket. An unmatched reference gets a new local ID but keeps
  /// the same object instance.
  /// </summary>
  private void mergeAccountReferences(
    ResourceCollectionData other,
    Dictionary<int, int> idMapping
  )
  {
    foreach (var entry in other.hashAccountReferenceIds)
      foreach (var id in entry.Value)
      {
        var otherAccountReference = other.accountReferences[id];

        // Search for the same account reference in this collection
        // and create a new mapping.
        var found = false;
        var existingIds = hashAccountReferenceIds.GetOrAdd(entry.Key, h => []);

        lock (existingIds)
        {
          foreach (var existingId in existingIds)
          {
            if (!accountReferenceComparer.Equals(otherAccountReference, accountReferences[existingId]))
              continue;

            idMapping.Add(id, existingId);
            found = true;
            break;
          }
        }

        // If the account reference is not yet known by this collection,
        // add it and create a new ID mapping.
        if (found)
          continue;

        var newId = Interlocked.Increment(ref nextId);
        accountReferences[newId] = otherAccountReference;

        lock (existingIds)
          existingIds.Add(newId);

        idMapping.Add(id, newId);
      }
  }

  /// <summary>
  /// Two ACEs match only when the mapped account reference ID is equal and aceComparer finds the
  /// stripped ACEs equal. The stored Hash picks the bucket, so nothing is rehashed.
  /// </summary>
  private void mergeAces(ResourceCollectionData other, Dictionary<int, int> idMapping)
  {
    foreach (var entry in other.hashAceIds)
      foreach (var id in entry.Value)
      {
        var otherAce = other.aces[id];

        // Search for the same ACE in this collection and create a new mapping.
        var found = false;
        var existingIds = hashAceIds.GetOrAdd(otherAce.Hash, h => []);
        // Throws if mergeAccountReferences has not run first. ID 0 maps to 0.
        var otherAccountReferenceId = idMapping[otherAce.AccountReferenceId];

        lock (existingIds)
        {
          foreach (var existingId in existingIds)
          {
            var existingAce = aces[existingId];
            if (existingAce.AccountReferenceId != otherAccountReferenceId ||
                !aceComparer.Equals(existingAce.Ace, otherAce.Ace))
              continue;

            idMapping.Add(id, existingId);
            found = true;
            break;
          }
        }

        // If the ACE is not yet known by this collection, add it and create a new
        // ID mapping.
        if (found)
          continue;

        var newId = Interlocked.Increment(ref nextId);
        // Because the lookup above succeeded, a new IndexedAceData with the remapped account
        // reference ID is stored. The Ace object is shared with the other collection.
        aces[newId] = !idMapping.ContainsKey(otherAce.AccountReferenceId)
          ? otherAce
          : new IndexedAceData
          {
            AccountReferenceId = otherAccountReferenceId,
            Ace = otherAce.Ace,
            Hash = otherAce.Hash
          };

        lock (existingIds)
          existingIds.Add(newId);

        idMapping.Add(id, newId);
      }
  }

  /// <summary>
  /// ACLs match on exact AclJson. A new entry translates OwnerId and every ACE ID through
  /// idMapping, while the Acl object stays shared.
  /// </summary>
  private void mergeAcls(ResourceCollectionData other, Dictionary<int, int> idMapping)
  {
    foreach (var entry in other.hashAclIds)
      foreach (var id in entry.Value)
      {
        var otherAcl = other.acls[id];

        // Search for the same ACL in this collection and create a new mapping
        var found = false;
        // Recomputes the same bucket key that addAcl uses.
        var existingIds = hashAclIds.GetOrAdd(otherAcl.AclJson.GetHashCode(), h => []);

        lock (existingIds)
        {
          foreach (var existingId in existingIds)
          {
            if (!string.Equals(acls[existingId].AclJson, otherAcl.AclJson, StringComparison.Ordinal))
              continue;

            idMapping.Add(id, existingId);
            found = true;
            break;
          }
        }

        // If the ACL is not yet known by this collection, add it and create
        // a new ID mapping.
        if (found)
          continue;

        var newId = Interlocked.Increment(ref nextId);
        acls[newId] = new IndexedAclData
        {
          OwnerId = idMapping[otherAcl.OwnerId],
          AceIds = otherAcl.AceIds?
            .Select(otherAceId => idMapping[otherAceId])
            .ToArray(),
          AclJson = otherAcl.AclJson,
          Acl = otherAcl.Acl
        };

        lock (existingIds)
          existingIds.Add(newId);

        idMapping.Add(id, newId);
      }
  }

  /// <summary>
  /// Resources whose URI key is already present are skipped. The rest keep their own ResourceId;
  /// one with an unchanged ACL ID is shared as is, and otherwise a new wrapper carries the mapped
  /// ID.
  /// </summary>
  private int mergeResources(ResourceCollectionData other, Dictionary<int, int> idMapping)
  {
    // Add all resources and ACL to this collection.
    HashSet<int> existingResourceIds = [];
    foreach (var indexedResource in other.resources.Values)
    {
      var added = false;
      addedUris.GetOrAdd(getResourceUriKey(indexedResource.Resource), uri =>
      {
        added = true;
        return false;
      });

      if (added)
      {
        // Despite its name, this set holds only the resources added by this merge.
        existingResourceIds.Add(indexedResource.Resource.ResourceId);
        resources[indexedResource.Resource.ResourceId] = indexedResource.AclId == idMapping[indexedResource.AclId]
          ? indexedResource
          : new IndexedResourceData
          {
            AclId = idMapping[indexedResource.AclId],
            Resource = indexedResource.Resource
          };
      }
    }

    // Update all resource to children ID mappings.
    foreach (var entry in other.resourceChildrenIds)
    {
      // An empty list may be created for a parent whose children were all filtered out.
      var tmpChildrenResourceIds = resourceChildrenIds.GetOrAdd(
        entry.Key, id => []);

      lock (tmpChildrenResourceIds)
        // Add the other children resources to the exists ones and filter out
        // the non-existing ones.
        foreach (var childResourceId in entry.Value)
          if (!tmpChildrenResourceIds.Contains(childResourceId) &&
              existingResourceIds.Contains(childResourceId))
            tmpChildrenResourceIds.Add(childResourceId);
    }

    // Update the resources.
    return resources.Count;
  }

  /// <summary>
  /// Builds a writable collection that shares, by reference and under the same IDs, the given
  /// indexed resources plus the ACLs, ACEs and account references they reach. ACLs come first
  /// because they list the ACEs, and ACEs come before account references because both ACLs and ACEs
  /// contribute account reference IDs. Hash buckets are filled only when this collection is not
  /// read-only.
  /// </summary>
  private ResourceCollectionData getResourceCollection(
    IEnumerable<IndexedResourceData> indexedResources
  )
  {
    var neededAccountReferenceIds = new HashSet<int>();
    var neededAceIds = new HashSet<int>();
    var neededAclIds = new HashSet<int>();

    var newCollection = new ResourceCollectionData(false);
    foreach (var indexedResource in indexedResources)
    {
      neededAclIds.Add(indexedResource.AclId);

      // Adopt the indexed resource object.
      newCollection.resources[indexedResource.Resource.ResourceId] = indexedResource;
      newCollection.addedUris[getResourceUriKey(indexedResource.Resource)] = false;

      // Add the resource children if applicable.
      if (indexedResource.Resource.ParentResourceId <= 0)
        continue;

      var children = newCollection.resourceChildrenIds.GetOrAdd(
        indexedResource.Resource.ParentResourceId, id => []);
      // No lock is taken because newCollection is not visible to other threads until it is
      // returned.
      children.Add(indexedResource.Resource.ResourceId);
    }

    foreach (var id in neededAclIds)
    {
      // Runs before the zero check, keeping nextId above every copied ID; the next Increment then
      // yields max+2.
      newCollection.nextId = Math.Max(newCollection.nextId, id + 1);

      // No ACL should contain the zero ID.
      if (id == 0)
        continue;

      // Get the indexed ACL data object.
      var indexedAcl = acls[id];

      if (!readOnly)
      {
        // Add the current ACL ID to the hash IDs map.
        var hash = indexedAcl.AclJson.GetHashCode();
        if (!newCollection.hashAclIds.TryGetValue(hash, out var existingIds))
        {
          existingIds = [];
          newCollection.hashAclIds[hash] = existingIds;
        }

        existingIds.Add(id);
      }

      // Register the ACL data for the current ID.
      newCollection.acls[id] = indexedAcl;

      // Add the account reference [owner] and all ACE IDs if available.
      neededAccountReferenceIds.Add(indexedAcl.OwnerId);
      if (indexedAcl.AceIds != null)
        foreach (var aceId in indexedAcl.AceIds)
          neededAceIds.Add(aceId);
    }

    // Search for all ACE IDs.
    foreach (var id in neededAceIds)
    {
      // Keeps newCollection.nextId above every copied ACE ID.
      newCollection.nextId = Math.Max(newCollection.nextId, id + 1);

      var indexedAce = aces[id];
      if (!readOnly)
      {
        if (!newCollection.hashAceIds.TryGetValue(indexedAce.Hash, out var existingIds))
        {
          existingIds = [];
          newCollection.hashAceIds[indexedAce.Hash] = existingIds;
        }

        existingIds.Add(id);
      }

      // Add the ACE to the collection.
      newCollection.aces[id] = indexedAce;

      // Add the account reference that is owned by the ACE to the
      // necessary account reference IDs.
      neededAccountReferenceIds.Add(indexedAce.AccountReferenceId);
    }

    // Search for all account references.
    foreach (var id in neededAccountReferenceIds)
    {
      // Keeps newCollection.nextId above every copied account reference ID.
      newCollection.nextId = Math.Max(newCollection.nextId, id + 1);

      // The ID 0 placeholder is already present and is never bucketed.
      if (id == 0)
        continue;

      var ar = accountReferences[id];
      if (!readOnly)
      {
        var hash = accountReferenceComparer.GetHashCode(ar);
        if (!newCollection.hashAccountReferenceIds.TryGetValue(hash, out var existingIds))
        {
          existingIds = [];
          newCollection.hashAccountReferenceIds[hash] = existingIds;
        }

        existingIds.Add(id);
      }

      newCollection.accountReferences[id] = ar;
    }

    // Return the new collection.
    return newCollection;
  }

  /// <summary>
  /// Builds a fresh array each call; ordinal sorting gives the same order regardless of culture.
  /// </summary>
  private ResourceData[] getResources(IEnumerable<IndexedResourceData> indexedResources)
  {
    // Recreate the resource data objects.
    var tmp = indexedResources.Select(getResource).ToList();

    // Sort the resource by URI to ensure a uniform sort order.
    tmp.Sort((r1, r2) => string.Compare(r1.Uri, r2.Uri, StringComparison.Ordinal));

    // Return the resources in form of an array.
    return tmp.ToArray();
  }

  /// <summary>
  /// The ResourceData object is new, but list-valued fields such as Properties, Warnings and Errors
  /// refer to the stored instances.
  /// </summary>
  private ResourceData getResource(IndexedResourceData indexedResource)
  {
    return new ResourceData
    {
      ResourceReferenceId = indexedResource.Resource.ResourceReferenceId,
      TechnologyId = indexedResource.Resource.TechnologyId,
      SystemEntryPointId = indexedResource.Resource.SystemEntryPointId,
      ClaimId = indexedResource.Resource.ClaimId,
      ScanId = indexedResource.Resource.ScanId,
      ParentResourceId = indexedResource.Resource.ParentResourceId,
      ResourceId = indexedResource.Resource.ResourceId,
      Uri = indexedResource.Resource.Uri,
      ObjectType = indexedResource.Resource.ObjectType,
      Name = indexedResource.Resource.Name,
      SkippedParentNames = indexedResource.Resource.SkippedParentNames,
      Description = indexedResource.Resource.Description,
      Depth = indexedResource.Resource.Depth,
      LeftBower = indexedResource.Resource.LeftBower,
      RightBower = indexedResource.Resource.RightBower,
      HasChildren = indexedResource.Resource.HasChildren,
      HasContainerChildren = indexedResource.Resource.HasContainerChildren,
      HasDocumentChildren = indexedResource.Resource.HasDocumentChildren,
      Properties = indexedResource.Resource.Properties,
      Warnings = indexedResource.Resource.Warnings,
      Errors = indexedResource.Resource.Errors,
      AclId = indexedResource.AclId,
      Acl = getAccessControlList(indexedResource.AclId),
      AclFlags = indexedResource.Resource.AclFlags,
      ChildrenAclFlags = indexedResource.Resource.ChildrenAclFlags,
      ReadTime = indexedResource.Resource.ReadTime
    };
  }

  /// <summary>
  /// ID 0 yields null. An unknown nonzero ID yields an ACL with TechnologyId 0, IsProtected true
  /// and no owner or ACEs.
  /// </summary>
  private AccessControlListData getAccessControlList(int aclId)
  {
    if (aclId == 0)
      return null;

    acls.TryGetValue(aclId, out var indexedAcl);
    return new AccessControlListData
    {
      TechnologyId = indexedAcl?.Acl?.TechnologyId ?? 0,
      IsProtected = indexedAcl?.Acl?.IsProtected ?? true,
      ExtendedProperties = indexedAcl?.Acl?.ExtendedProperties,
      OwnerAccountReference = indexedAcl != null ? accountReferences[indexedAcl.OwnerId] : null,
      Aces = indexedAcl?.AceIds?.Select(getAccessControlListEntry).ToArray()
    };
  }

  /// <summary>
  /// Throws KeyNotFoundException for an unknown ACE ID. AccountReferenceId 0 resolves to null
  /// through the placeholder.
  /// </summary>
  private AccessControlListEntryData getAccessControlListEntry(int aceId)
  {
    var indexedAce = aces[aceId];
    return new AccessControlListEntryData
    {
      AccountReference = accountReferences[indexedAce.AccountReferenceId],
      AccessRightCategoryId = indexedAce.Ace.AccessRightCategoryId,
      Rights = indexedAce.Ace.Rights,
      AccessMask = indexedAce.Ace.AccessMask,
      AccessType = indexedAce.Ace.AccessType,
      Purpose = indexedAce.Ace.Purpose,
      IsInherited = indexedAce.Ace.IsInherited,
      HierarchyFlags = indexedAce.Ace.HierarchyFlags,
      ExtendedProperties = indexedAce.Ace.ExtendedProperties
    };
  }

  /// <summary>
  /// An unknown parent returns an empty list. Each child passing the first ObjectTypes test is
  /// added when includeFolder is set and, when depth &gt; 1, is followed at once by its own
  /// descendants (depth first). Otherwise a child is added when it passes the second test and
  /// includeDocuments is set, and children matching neither test are left out.
  /// </summary>
  private IEnumerable<IndexedResourceData> getChildrenResources(
    int parentResourceId, int depth,
    bool includeFolder, bool includeDocuments
  )
  {
    var childrenResources = new List<IndexedResourceData>();
    if (!resourceChildrenIds.TryGetValue(parentResourceId, out var childrenIds))
      return childrenResources;

    // Each listed child ID must exist in resources, or the indexer throws.
    foreach (var indexedResource in childrenIds.Select(childId => resources[childId]))
    {
      // Check if it's a folder or a document.
      if (includeFolder && ObjectTypes.IsTypeOf(indexedResource.Resource.ObjectType, 0x40000000))
      {
        childrenResources.Add(indexedResource);
        if (depth > 1)
          childrenResources.AddRange(getChildrenResources(indexedResource.Resource.ResourceId, depth - 1, true,
            includeDocuments));
      }
      else if (includeDocuments && ObjectTypes.IsTypeOf(indexedResource.Resource.ObjectType, 0x20000000))
        childrenResources.Add(indexedResource);
    }

    return childrenResources;
  }
}
