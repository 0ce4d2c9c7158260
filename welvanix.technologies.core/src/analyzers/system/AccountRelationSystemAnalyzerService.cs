/*
 * Rebuilds the member-of graph between accounts for one scan and saves each account's direct and
 * indirect relations with the account storage. StartAnalysis creates a temporary graph and calls
 * addAccountRelations, which collects the claims of the current scan and of older scans and
 * inherits older accounts into the current read time. It then streams the matching account
 * resources, gathers the account references each one points to, and resolves them in batches into
 * history ids that become direct graph edges. Once that succeeds,
 * calculateAndSaveIndirectRelations has the graph compute the indirect relations and writes them
 * in batches. All per-run state lives in one RelationCalculationContextData; only the claim id
 * cache outlives a run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using welvanix.core.framework.data.claim;
using welvanix.core.framework.data.graphRelation;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.graphRelationCalculation;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.analysis;

namespace welvanix.technologies.core.analyzers.system;

/// <summary>
/// <c>SystemAnalyzerService</c> to calculate account relations
/// </summary>
public class AccountRelationSystemAnalyzerService : SystemAnalyzerService<AccountRelationAnalyzerConfigurationData>
{
  /// <summary>
  /// Maps "Id:Type" of an account reference to its claim id. It is an instance field, so entries
  /// persist across analyses run by the same service instance.
  /// </summary>
  private readonly ConcurrentDictionary<string, int> claimIdCache = new();
                
  /// <summary>
  /// <c>AnalyzerId</c> of <c>AccountRelationSystemAnalyzerService</c>
  /// </summary>
  public const string Id = "ad.accountRelation";
                
  /// <summary>
  /// <c>AnalyzerId</c> of <c>AccountRelationSystemAnalyzerService</c>
  /// </summary>
  public override string AnalyzerId { get { return Id; } }

  /// <summary>
  /// Runs the whole calculation. Indirect relations are only computed when addAccountRelations
  /// returns true, which it does not when the scan is missing or has no account claims. Errors are
  /// logged and rethrown, and the graph is closed on every path.
  /// </summary>
  protected override void StartAnalysis (SystemAnalysisTaskParameter parameter,
                                         SystemAnalysisTaskResult result,
                                         AccountRelationAnalyzerConfigurationData analyzerConfiguration,
                                         Func<bool> isCanceled,
                                         Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
  {
    // A new context per run gives a fresh graph id, empty pending-reference collections and the
    // scan list sorted newest first.
    var context = new RelationCalculationContextData (ServiceManager, isCanceled);

    try
    {
      // The graph must exist before addAccountRelations adds direct edges to it through the flush
      // methods.
      context.GraphRelationCalculation.Create (context.MemberOfGraphId, false);

      // A false result leaves the graph empty of saved results; no relations are written for this
      // run.
      if (addAccountRelations (context, parameter, analyzerConfiguration.ReadTime))
      {
        context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                    parameter.PipelineTaskId,
                                                                    6010.ToLanguageString());
          
        // Runs only after every pending reference has been flushed into direct edges, because
        // indirect relations are derived from those edges.
        calculateAndSaveIndirectRelations (context,
                                           parameter,
                                           analyzerConfiguration);
      }
    }
    catch (Exception exception)
    {
      context.Logger?.Error (GetType().Name,
                             $"Error while account relation calculation: {exception}");
      
      // Rethrowing keeps the task marked as failed; OperationCanceledException from the read loop
      // also takes this path.
      throw;
    }
    finally
    {
      // Releases the graph whether the run completed, returned early or threw.
      context.GraphRelationCalculation.Close (context.MemberOfGraphId);
    }
  }
                
  /// <summary>
  /// Nothing happens after the analysis; all storage writes complete inside StartAnalysis.
  /// </summary>
  protected override void FinishAnalysis (SystemAnalysisTaskParameter parameter,
                                          SystemAnalysisTaskResult result,
                                          AccountRelationAnalyzerConfigurationData analyzerConfiguration,
                                          Func<bool> isCanceled,
                                          Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
  {
    // empty
  }

  /// <summary>
  /// Returns false when the current scan is absent or none of its claims covers an account object
  /// type; otherwise it inherits accounts, adds every resolvable member-of edge to the graph and
  /// returns true. Claims are packed into longs with claimTechnologyIdToLong so that a claim id and
  /// technology id pair can sit in one HashSet and be split again when building queries.
  /// </summary>
  private bool addAccountRelations (RelationCalculationContextData context, SystemAnalysisTaskParameter parameter, DateTime readTime)
  {
    context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                parameter.PipelineTaskId,
                                                                6011.ToLanguageString());
      
    // Union of the account object types reported by every registered technology connector; it
    // filters both the claims and the resource query.
    var objectTypes = new System.Collections.Generic.HashSet<int>();

    foreach (int technologyId in technologyConnectorRegistry.GetTechnologyIds())
    {
      objectTypes.AddRange (technologyConnectorRegistry.GetTechnologyConnector (technologyId).ConfigurationConnector.GetAccountObjectTypes());
    }

    // Scans is sorted by descending ScanId, but the lookup is by exact id, so order does not
    // matter here.
    var currentScan = context.Scans.FirstOrDefault (s => s.ScanId == parameter.ScanId);

    if (currentScan == null)
    {
      context.Logger?.Warning (GetType().Name, "Current scan not found!");
                    
      return false;
    }

    var claims = new HashSet<long>();
    var aclClaims = new Dictionary<int, List<long>>();

    // A claim counts as an account claim only if its ObjectTypes contains all bits of at least one
    // account object type.
    if (!currentScan.ScanClaims.Any (scanClaim => objectTypes.Any (objectType => (scanClaim.ObjectTypes & objectType) == objectType)))
    {
      return false;
    }

    // Every claim of the current scan is queried against that scan, including claims that cover no
    // account type; the object type filter in the query narrows the results.
    var aclClaimItems = currentScan.ScanClaims.Select (sc => claimTechnologyIdToLong (sc.ClaimId, sc.TechnologyId)).ToList();
                
    claims.AddRange (aclClaimItems);
    aclClaims.Add (currentScan.ScanId, aclClaimItems.ToList());

    // Because Scans is sorted newest first, older scans are visited from the most recent down, so
    // a claim seen in several older scans is assigned to the newest of them.
    foreach (var scan in context.Scans)
    {
      // Only scans older than the current one contribute claims; the current scan was handled
      // above and newer scans are ignored.
      if (scan.ScanId >= parameter.ScanId)
      {
        continue;
      }

      foreach (var scanClaim in scan.ScanClaims)
      {
        // A claim is skipped when it shares no bit with any account object type, or when the
        // current scan already covers the same claim and technology pair, whose accounts then come
        // from the current scan.
        if (objectTypes.All (objectType => (scanClaim.ObjectTypes & objectType) == 0)||
            currentScan.ScanClaims.Any (sc => sc.ClaimId == scanClaim.ClaimId && sc.TechnologyId == scanClaim.TechnologyId))
        {
          continue;
        }

        var aclClaim = claimTechnologyIdToLong (scanClaim.ClaimId, scanClaim.TechnologyId);
                        
        // Add returns false for a pair already assigned to a newer scan, which keeps each claim
        // queried in exactly one scan.
        if (!claims.Add (aclClaim))
        {
          continue;
        }
                        
        // Creates the per-scan list on first use; the current scan's list was already added, so
        // its claims never reach this branch.
        if (!aclClaims.TryGetValue (scan.ScanId, out aclClaimItems))
        {
          aclClaimItems = new List<long>();
            
          aclClaims.Add (scan.ScanId, aclClaimItems);
        }
                        
        aclClaimItems.Add (aclClaim);
      }
    }
                    
    LogInfo ($"Inherit accounts: current scan-id = {parameter.ScanId}, readTimeTicks = {readTime.Ticks}, scans = {context.ServiceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>().Serialize (aclClaims, false)}");
                    
    // Inheriting must precede FinalizeReadTime and the resource queries, so that accounts only
    // present in older scans are known at readTime when references are resolved.
    context.AccountStorage.InheritAccounts (readTime, parameter.ScanId);

    var logStopwatch = Stopwatch.StartNew();
    int count = 0;
    int processedCount = 0;
                
    // Done once before any reference lookup; GetAccountHistoryIds in the flush methods works
    // against this read time.
    context.AccountStorage.FinalizeReadTime (readTime);
                
    foreach (var aclClaim in aclClaims)
    {
      // The id names both the receiver stream and the query target, linking the stream to the
      // results QueryResources sends.
      Guid queryServiceId = Guid.NewGuid();

      using (var queryReceiver = new QueueReceiverStream<ResourceData> (context.ServiceManager,
                                                                        queryServiceId.ToString(),
                                                                        120))
      {
        QueryData? claimsQuery = null;

        // Builds a left-nested OR of (claim AND technology) terms. For pairs p1, p2, p3 the result
        // is ((p1 OR p2) OR p3). Every list holds at least one pair, so the query is never null
        // when used.
        foreach (long claim in aclClaim.Value)
        {
          int claimId = longToClaimId (claim);
          int technologyId = longToTechnologyId (claim);
                        
          var claimQuery = new QueryData
                           {
                             Operation = QueryData.AndOperation,
                             FirstOperand = new QueryData
                                            {
                                              Operation = QueryData.ValueEqualOperation,
                                              Name = "ResourceClaimId",
                                              Value = claimId.ToString()
                                            },
                             SecondOperand = new QueryData
                                             {
                                               Operation = QueryData.ValueEqualOperation,
                                               Name = "ResourceTechnologyId",
                                               Value = technologyId.ToString()
                                             }
                           };
                        
          // The first pair becomes the whole query; each later pair wraps the existing query in a
          // new OR node.
          if (claimsQuery is null)
          {
            claimsQuery = claimQuery;
          }
          else
          {
            claimsQuery = new QueryData
                          {
                            Operation = QueryData.OrOperation,
                            FirstOperand = claimsQuery,
                            SecondOperand = claimQuery
                          };
          }
        }
                        
        // Results are restricted to account object types and sorted by ResourceUri. A false return
        // skips this scan without reading from the stream.
        if (!context.ResourceStorage.QueryResources (aclClaim.Key,
                                                     2,
                                                     new StorageQueryData
                                                     {
                                                       Sorting = new SortQueryResultData
                                                                 {
                                                                   Name = "ResourceUri",
                                                                   Direction = 0 /* ascending */
                                                                 },
                                                       Query = new QueryData
                                                               {
                                                                 Operation = QueryData.AndOperation,
                                                                 FirstOperand = claimsQuery,
                                                                 SecondOperand = new QueryData
                                                                                 {
                                                                                   Operation = QueryData.ObjectTypeOperation,
                                                                                   ObjectTypes = objectTypes.ToArray()
                                                                                 }
                                                               }
                                                     },
                                                     queryServiceId)) continue;

        // Reads until the stream reports no more resources. The cancellation check runs per
        // resource, so a cancel aborts mid-scan and StartAnalysis still closes the graph.
        while (queryReceiver.Read (out ResourceData resource))
        {
          if (context.IsCanceled())
          {
            throw new OperationCanceledException();
          }

          // Only the masked bits decide the handler: the value 0x20000200 goes to
          // addGroupRelations, and 0x20000100 or 0x20000400 go to addUserRelations. Any other
          // value is counted but adds no references.
          switch (resource.ObjectType & 0x20000700)
          {
            case 0x20000200:
              processedCount += addGroupRelations (context, resource);
              break;
            case 0x20000100:
            case 0x20000400:
              processedCount += addUserRelations (context, resource);
              break;
          }

          count++;
          // A threshold of 300 lets references pile up so each GetAccountHistoryIds call resolves
          // a batch; with fewer pending, both calls return without work.
          processUnresolvedGroupAccountReferences (context, readTime, 300);
          processUnresolvedUserAccountReferences (context, readTime, 300);

          // Progress is reported at most every five seconds, with the number of references
          // gathered and the number of resources read.
          if (logStopwatch.ElapsedMilliseconds >= 5000)
          {
            context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                        parameter.PipelineTaskId,
                                                                        6012.ToLanguageString (processedCount, count));
            logStopwatch.Restart();
          }
        }
                        
        // With minCount 1, whatever is still pending is flushed, so nothing carries over into the
        // next scan's stream or past the end of the method.
        processUnresolvedGroupAccountReferences (context, readTime, 1);
        processUnresolvedUserAccountReferences (context, readTime, 1);
      }
    }

    // Only the first 20 unresolved members were kept as text; the rest are reported as a count.
    // For example, 25 warnings list 20 lines plus "and 5 more".
    if (context.MemberNotScannedWarningCount > 0)
    {
      context.Logger?.Warning ("AccountRelationAnalyzer",
                               $"Skipping {context.MemberNotScannedWarningCount} relation(s) (member not scanned): {Environment.NewLine}" +
                               string.Join (Environment.NewLine, context.MemberNotScannedWarnings.Take (20)) +
                               (context.MemberNotScannedWarningCount > 20 ? $"{Environment.NewLine}  - and {context.MemberNotScannedWarningCount - 20} more ..." : string.Empty));
    }

    return true;
  }

  /// <summary>
  /// Puts technologyId in the upper 32 bits and claimId in the lower 32. Example: technologyId 3
  /// and claimId 7 give 3 * 4294967296 + 7 = 12884901895.
  /// </summary>
  private long claimTechnologyIdToLong (int claimId, int technologyId)
  {
    return ((long)technologyId << 32) | (long)claimId;
  }

  /// <summary>
  /// Keeps the lower 31 bits. 12884901895 yields 7, so the round trip holds for non-negative claim
  /// ids.
  /// </summary>
  private int longToClaimId (long l)
  {
    return (int)(l & 0x7FFFFFFF);
  }

  /// <summary>
  /// Masks bits 32 to 62 and shifts them down. 12884901895 yields 3 for a non-negative technology
  /// id.
  /// </summary>
  private int longToTechnologyId (long l)
  {
    return (int)((l & 0x7FFFFFFF00000000) >> 32);
  }

  /// <summary>
  /// Resolves all pending group and member references in one GetAccountHistoryIds call, then adds a
  /// member-to-group edge for each pair where both ids are positive. The returned ids are matched
  /// to the snapshot array by index. Both collections are cleared at the end, so each reference is
  /// resolved once per batch.
  /// </summary>
  private void processUnresolvedGroupAccountReferences (RelationCalculationContextData context, DateTime readTime, int minCount)
  {
    if (context.UnresolvedGroupAccountReferences.Count >= minCount)
    {
      var unresolvedGroupAccountReferences = context.UnresolvedGroupAccountReferences.ToArray();
      // The snapshot fixes the order that the index-aligned result refers to; the HashSet itself
      // has no stable order to rely on.
      var unresolvedGroupHistoryIds = context.AccountCache.GetAccountHistoryIds (readTime, unresolvedGroupAccountReferences);
      var unresolvedGroupAccountReferencesIdMap = new Dictionary<AccountReferenceData, long> (new AccountReferenceEqualityComparer());
                        
      // The map uses the same comparer as the collections in the context, so lookups treat equal
      // references as one key.
      for (int i = 0; i < unresolvedGroupHistoryIds.Length; i++)
      {
        unresolvedGroupAccountReferencesIdMap.Add (unresolvedGroupAccountReferences[i], unresolvedGroupHistoryIds[i]);
      }
      
      // Every group key and member was added to UnresolvedGroupAccountReferences by
      // addGroupRelations, so each indexer lookup finds its entry.
      foreach (var memberAccountReferenceKeyValue in context.GroupMemberAccountReferences)
      {
        long memberGroupHistoryId = unresolvedGroupAccountReferencesIdMap[memberAccountReferenceKeyValue.Key];

        // A group without a positive history id cannot carry edges; its members are skipped and
        // not counted as warnings.
        if (memberGroupHistoryId < 1)
        {
          continue;
        }
                            
        foreach (var memberAccountReference in memberAccountReferenceKeyValue.Value)
        {
          long accountHistoryId = unresolvedGroupAccountReferencesIdMap[memberAccountReference];

          // The edge runs from the member's history id to the group's history id, so the member's
          // relations list the groups it belongs to.
          if (accountHistoryId > 0)
          {
            context.GraphRelationCalculation.AddDirectRelation (context.MemberOfGraphId,
                                                                accountHistoryId,
                                                                memberGroupHistoryId);
          }
          else
          {
            context.MemberNotScannedWarningCount++;
            
            // Only the first 20 texts are stored, which bounds memory, while the count keeps
            // growing for the summary in addAccountRelations.
            if (context.MemberNotScannedWarningCount <= 20)
            {
              context.MemberNotScannedWarnings.Add ($"  - Group = {memberAccountReferenceKeyValue.Key}; Member = {memberAccountReference}");
            }
          }
        }
      }
                        
      // Clearing both restarts the batch; a group met again later is resolved again in its new
      // batch.
      context.GroupMemberAccountReferences.Clear();
      context.UnresolvedGroupAccountReferences.Clear();
    }
  }

  /// <summary>
  /// Same batching as the group method, but pairs each user with its default groups. The user's own
  /// id is used without a positivity check, and each unresolved default group is logged as it is
  /// found, with no cap.
  /// </summary>
  private void processUnresolvedUserAccountReferences (RelationCalculationContextData context, DateTime readTime, int minCount)
  {
    if (context.UnresolvedUserAccountReferences.Count >= minCount)
    {
      var unresolvedUserAccountReferences = context.UnresolvedUserAccountReferences.ToArray();
      long[] unresolvedUserHistoryIds = context.AccountCache.GetAccountHistoryIds (readTime, unresolvedUserAccountReferences);
      var unresolvedUserAccountReferencesIdMap = new Dictionary<AccountReferenceData, long> (new AccountReferenceEqualityComparer());
                        
      for (int i = 0; i < unresolvedUserHistoryIds.Length; i++)
      {
        unresolvedUserAccountReferencesIdMap.Add (unresolvedUserAccountReferences[i], unresolvedUserHistoryIds[i]);
      }
                        
      foreach (var defaultGroupAccountReferenceKeyValue in context.UserDefaultGroupAccountReferences)
      {
        // Both the user and its default groups were added to the unresolved set in
        // addUserRelations, so these lookups find their entries.
        long accountHistoryId = unresolvedUserAccountReferencesIdMap[defaultGroupAccountReferenceKeyValue.Key];
                            
        foreach (var defaultGroupAccountReference in defaultGroupAccountReferenceKeyValue.Value)
        {
          long groupHistoryId = unresolvedUserAccountReferencesIdMap[defaultGroupAccountReference];

          // The edge goes from the user's history id to the default group's history id, matching
          // the member-to-group direction used for groups.
          if (groupHistoryId > 0)
          {
            context.GraphRelationCalculation.AddDirectRelation (context.MemberOfGraphId,
                                                                accountHistoryId,
                                                                groupHistoryId);
          }
          else
          {
            context.Logger?.Warning ("AccountRelationAnalyzer",
                                     $"Skipping Relation (default group not scanned): Group Id = {defaultGroupAccountReference.Id}; Member = {defaultGroupAccountReferenceKeyValue.Key}");
          }
        }
      }
                        
      // Clears the batch so the next threshold check starts from zero.
      context.UserDefaultGroupAccountReferences.Clear();
      context.UnresolvedUserAccountReferences.Clear();
    }
  }

  /// <summary>
  /// Queues a group resource's own reference together with its member references for the next group
  /// flush and returns the number of members. Member references get their claim id through
  /// getClaimId. A group with no members adds nothing and returns 0.
  /// </summary>
  private int addGroupRelations (RelationCalculationContextData context, ResourceData resource)
  {
    var technologyConnector = context.TechnologyConnectorRegistry.GetTechnologyConnector (resource.TechnologyId);
    var memberAccountReferences = technologyConnector.AccountConnector
                                                     .GetMemberAccountReferences (resource.Properties,
                                                                                  context.ServiceManager,
                                                                                  (_,
                                                                                   reference) => getClaimId (context, reference));
                        
    if (memberAccountReferences is not null && memberAccountReferences.Length > 0)
    {
      // The group's own claim id is derived from the system name of the resource Uri, unlike the
      // members, whose claim ids come from the callback.
      var accountReference = technologyConnector.AccountConnector
                                                .GetPreferredAccountReference (resource.Properties,
                                                                               technologyConnector.ConfigurationConnector.GetSystemName (context.ServiceManager, resource.Uri).GetClaimId (context.ServiceManager));
                            
      context.UnresolvedGroupAccountReferences.Add (accountReference);
      // The indexer overwrites, so a group met twice in one batch keeps only its last member list.
      context.GroupMemberAccountReferences[accountReference] = memberAccountReferences;
      context.UnresolvedGroupAccountReferences.AddRange (memberAccountReferences);
    }

    // Returns 0 both for a null member list and for an empty one; the count feeds the processed
    // total in the status message.
    return memberAccountReferences?.Length ?? 0;
  }

  /// <summary>
  /// Queues a user and its default groups for the next user flush and returns how many default
  /// groups it has. The same system-name claim id is used for the user reference and passed when
  /// reading default groups.
  /// </summary>
  private int addUserRelations (RelationCalculationContextData context, ResourceData resource)
  {
    var technologyConnector = context.TechnologyConnectorRegistry.GetTechnologyConnector (resource.TechnologyId);
    int claimId = technologyConnector.ConfigurationConnector.GetSystemName (context.ServiceManager, resource.Uri).GetClaimId (context.ServiceManager);
    var defaultGroupAccountReferences = technologyConnector.AccountConnector.GetDefaultGroupAccountReferences (resource.Properties, claimId);

    // Users without default groups add nothing pending and contribute no edges.
    if (defaultGroupAccountReferences.Length == 0)
    {
      return 0;
    }
                                                
    var userAccountReference = technologyConnector.AccountConnector.GetPreferredAccountReference (resource.Properties, claimId);

    context.UnresolvedUserAccountReferences.Add (userAccountReference);
    context.UnresolvedUserAccountReferences.AddRange (defaultGroupAccountReferences);
    context.UserDefaultGroupAccountReferences[userAccountReference] = defaultGroupAccountReferences;

    return defaultGroupAccountReferences.Length;
  }

  /// <summary>
  /// Looks up the claim cache once per Id and Type pair; later references with the same pair reuse
  /// the stored value.
  /// </summary>
  private int getClaimId (RelationCalculationContextData context, AccountReferenceData claimAccountReference)
  {
    return claimIdCache.GetOrAdd ($"{claimAccountReference.Id}:{claimAccountReference.Type}",
                                  _ => context.ClaimCache.GetClaimId (claimAccountReference));
  }

  /// <summary>
  /// Holds the services, the graph id, the sorted scans, the pending reference batches and the
  /// counters for one run of StartAnalysis. Pending collections use
  /// AccountReferenceEqualityComparer, so equal references are deduplicated and can be used as
  /// keys.
  /// </summary>
  private sealed class RelationCalculationContextData
  {
    public RelationCalculationContextData (ServiceManager serviceManager, Func<bool> isCanceled)
    {
      ServiceManager = serviceManager;
      IsCanceled = isCanceled;
      Logger = serviceManager.GetFeature<ILogger>();
      ApplicationConfiguration = serviceManager.GetFeature<IApplicationConfiguration>();
      TaskPipelineStorage = serviceManager.GetFeature<ITaskPipelineStorage>();
      ClaimCache = serviceManager.GetFeature<IClaimCache>();
      AccountStorage = serviceManager.GetFeature<IAccountStorage>();
      AccountCache = serviceManager.GetFeature<IAccountCache>();
      ResourceStorage = serviceManager.GetFeature<IResourceStorage>();
      TechnologyConnectorRegistry = serviceManager.GetFeature<ITechnologyConnectorRegistry>();
      GraphRelationCalculation = serviceManager.GetFeature<IGraphRelationCalculation>();
      Scans = ResourceStorage.GetAllAvailableResourceScans();
      // Sorts by descending ScanId, which addAccountRelations relies on so that the newest older
      // scan claims a shared claim first.
      Array.Sort (Scans, (s1, s2) => s2.ScanId.CompareTo (s1.ScanId));
    }

    public ServiceManager ServiceManager { get; }
    public Func<bool> IsCanceled { get; }
    public ILogger? Logger { get; }
    public IApplicationConfiguration? ApplicationConfiguration { get; }
    public ITaskPipelineStorage? TaskPipelineStorage { get; }
    public IClaimCache ClaimCache { get; }
    public IAccountStorage AccountStorage { get; }
    public IAccountCache AccountCache { get; }
    public IResourceStorage ResourceStorage { get; }
    public ITechnologyConnectorRegistry TechnologyConnectorRegistry { get; }
    public IGraphRelationCalculation GraphRelationCalculation { get; }
    /// <summary>
    /// A new id per context keeps each run's graph separate inside the shared graph calculation
    /// service.
    /// </summary>
    public Guid MemberOfGraphId { get; } = Guid.NewGuid();
    public ScanInformationData[] Scans { get; }
    /// <summary>
    /// Maps each group reference to its members until the next group flush.
    /// </summary>
    public Dictionary<AccountReferenceData, AccountReferenceData[]> GroupMemberAccountReferences { get; } = new (new AccountReferenceEqualityComparer());
    public HashSet<AccountReferenceData> UnresolvedGroupAccountReferences { get; } = new (new AccountReferenceEqualityComparer());
    public Dictionary<AccountReferenceData, AccountReferenceData[]> UserDefaultGroupAccountReferences { get; } = new (new AccountReferenceEqualityComparer());
    public HashSet<AccountReferenceData> UnresolvedUserAccountReferences { get; } = new (new AccountReferenceEqualityComparer());
    public int MemberNotScannedWarningCount { get; set; }
    public List<string> MemberNotScannedWarnings { get; } = new();
    /// <summary>
    /// Running total of relations written, used in the progress and final status messages;
    /// MemberOfRelationCount counts only the unsaved batch.
    /// </summary>
    public int TotalMemberOfRelationCount { get; set; }
    public int MemberOfRelationCount { get; set; }
  }
                
  /// <summary>
  /// Computes indirect relations over the graph and saves them to account storage in batches of at
  /// least 500 relations. Above the configured account count, results arrive one account at a time
  /// through a callback; otherwise the whole graph is computed first and then read back one account
  /// at a time. Either way the remainder is written at the end and a final status is set.
  /// </summary>
  private void calculateAndSaveIndirectRelations (RelationCalculationContextData context,
                                                  SystemAnalysisTaskParameter parameter,
                                                  AccountRelationAnalyzerConfigurationData analyzerConfiguration)
  {
    var memberOfRelations = new Dictionary<long, AccountHistoryRelationData[]>();
    Stopwatch stopwatch = Stopwatch.StartNew();
    // The node count is used both for choosing the branch and as the denominator of the progress
    // percentage.
    int accountCount = context.GraphRelationCalculation.GetNodeCount (context.MemberOfGraphId);
    // The configuration is asserted non-null here; the limit defaults to 500000 accounts.
    int maxMemoryRelationCalculationAccounts = context.ApplicationConfiguration!.GetValue ("analyzer.account.maxMemoryRelationCalculationAccounts", 500_000);

    // Only graphs with more nodes than the limit take the callback branch; a graph exactly at the
    // limit uses the in-memory branch.
    if (accountCount > maxMemoryRelationCalculationAccounts)
    {
      int index = 0;
                        
      // The callback converts each account's relations to AccountHistoryRelationData and buffers
      // them; index counts callbacks for the progress percentage.
      context.GraphRelationCalculation.CalculateIndirectRelations (context.MemberOfGraphId,
                                                                   (accountId,
                                                                    relations) =>
                                                                   {
                                                                     memberOfRelations[accountId] = relations.Select (nr => new AccountHistoryRelationData
                                                                                                                            {
                                                                                                                              RelatedAccountHistoryId = nr.ToId,
                                                                                                                              IsDirect = nr.IsDirect,
                                                                                                                              IndirectCount = nr.IndirectCount,
                                                                                                                              Level = nr.Level
                                                                                                                            }).ToArray();

                                                                     context.TotalMemberOfRelationCount += relations.Length;
                                                                     context.MemberOfRelationCount += relations.Length;
                                                                     index++;
                            
                                                                     // Flushes once the buffer holds 500 or more
                                                                     // relations, then resets the batch counter but not
                                                                     // the total. An account with 600 relations therefore
                                                                     // triggers one write on its own.
                                                                     if (context.MemberOfRelationCount >= 500)
                                                                     {
                                                                       context.AccountStorage.SetRelations (analyzerConfiguration.ReadTime,
                                                                                                            memberOfRelations);
                                                                       memberOfRelations.Clear();
                                                                       context.MemberOfRelationCount = 0;
                                                                     }

                                                                     if (stopwatch.ElapsedMilliseconds >= 5000)
                                                                     {
                                                                       context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                                                                                   parameter.PipelineTaskId,
                                                                                                                                   6013.ToLanguageString (context.TotalMemberOfRelationCount, index * 100 / accountCount));
                                                                       stopwatch.Restart();
                                                                     }
                                                                   },
                                                                   false);
    }
    else
    {
      // Computes relations for the whole graph first; they are then read per account below.
      context.GraphRelationCalculation.CalculateIndirectRelations (context.MemberOfGraphId, null, true);
                        
      // Only positive node ids are read back and saved, unlike the callback branch, which stores
      // whatever account ids it receives.
      long[] accountIds = context.GraphRelationCalculation.GetNodeIds (context.MemberOfGraphId).Where (accountId => accountId > 0).ToArray();

      for (int index = 0; index < accountIds.Length; index++)
      {
        long accountId = accountIds[index];
        var relations = context.GraphRelationCalculation.GetRelations (context.MemberOfGraphId, accountId).Select (nr => new AccountHistoryRelationData
                                                                                                                         {
                                                                                                                           RelatedAccountHistoryId = nr.ToId,
                                                                                                                           IsDirect = nr.IsDirect,
                                                                                                                           IndirectCount = nr.IndirectCount,
                                                                                                                           Level = nr.Level
                                                                                                                         }).ToArray();

        memberOfRelations[accountId] = relations;
        context.TotalMemberOfRelationCount += relations.Length;
        context.MemberOfRelationCount += relations.Length;
                            
        // Same 500-relation batching as the callback branch, keeping memory bounded while writing.
        if (context.MemberOfRelationCount >= 500)
        {
          context.AccountStorage.SetRelations (analyzerConfiguration.ReadTime, memberOfRelations);
          memberOfRelations.Clear();
          context.MemberOfRelationCount = 0;
        }

        if (stopwatch.ElapsedMilliseconds >= 5000)
        {
          context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                      parameter.PipelineTaskId,
                                                                      6013.ToLanguageString (context.TotalMemberOfRelationCount,
                                                                                             index * 100 / accountCount));
          stopwatch.Restart();
        }
      }
    }
                    
    // Writes relations buffered after the last full batch; skipped when the last write emptied the
    // buffer.
    if (memberOfRelations.Count > 0)
    {
      context.AccountStorage.SetRelations (analyzerConfiguration.ReadTime, memberOfRelations);
    }
                    
    context.TaskPipelineStorage?.SetExecutingTaskStatusMessage (parameter.PipelineId,
                                                                parameter.PipelineTaskId,
                                                                6014.ToLanguageString (context.TotalMemberOfRelationCount, accountCount));
  }
}
