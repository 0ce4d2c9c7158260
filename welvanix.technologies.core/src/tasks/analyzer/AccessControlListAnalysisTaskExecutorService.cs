/*
 * Runs access control list analyzers over the ACLs of one scan and writes the resulting hints and
 * actions per resource. In the first pass it streams ACL rows (child ACL, optional parent ACL,
 * parent id) from the scan storage and runs each selected analyzer, keeping results in two maps.
 * One map is keyed by ACL id; the other is keyed by ACL id combined with parent resource id. In
 * the second pass it streams every resource whose ACL id produced results and copies the matching
 * results onto that resource. The results are written in batches. Both passes share a pipeline
 * progress variable through setStatus, and they stop early once its total result count reaches a
 * configured maximum.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading;
using welvanix.core.framework.extensions;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.query;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.data;
using welvanix.core.framework.data.tasks;
using welvanix.technologies.core.data.scanner;
using System.Diagnostics;
using welvanix.core.framework.interfaces.environment;
using System.Collections.Concurrent;

namespace welvanix.technologies.core.tasks.analyzer
{
    /// <summary>
    /// Task executor for the ACL analysis task type; each ExecuteTask call keeps all of its working
    /// state in locals, so the injected fields are its only shared members.
    /// </summary>
    public sealed class AccessControlListAnalysisTaskExecutorService : TaskExecutorService<AccessControlListAnalysisTaskParameter, AccessControlListAnalysisTaskResult>
    {
        /// <summary>
        /// Used only in addAnalyzerResults, to give each resource its own copy of an analyzer
        /// result that may be shared by many resources.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IClone clone = null;

        /// <summary>
        /// Source of the timestamps that limit progress updates to about one per second.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime = null;

        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage pipelineStorage;

        [InjectedService(RunLevel.Startup)]
        private IResourceStorage scanStorage;

        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisStorage;

        /// <summary>
        /// Supplies the Id of each copied analyzer result, drawn from a sequence named after the
        /// analysis id.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IUniqueIdProvider uniqueIdProvider = null;

        /// <summary>
        /// Updates the pipeline progress variable and returns its new value, or null when storage
        /// returns none. The expression keeps four counters as they are and adds
        /// resultValue.AclCount and resultValue.ObjectCount to the processed ACL count and the
        /// total result count. Callers must therefore reset or zero those two fields after a call,
        /// or the same amounts are added twice.
        /// </summary>
        private object setStatus(
            ITaskPipelineStorage pipelineStorage,
            AccessControlListAnalysisTaskParameter configurationParameter,
            AccessControlListAnalysisTaskResult resultValue)
        {
            // The variable name is put into the expression text, so it must be a name the
            // expression can refer to.
            object analysisProgressData = pipelineStorage.CalculatePipelineVariable(
                    configurationParameter.PipelineId,
                    configurationParameter.AnalysisProgressVariableName,
                    "new('TreeAnalysisObjectCount', " + configurationParameter.AnalysisProgressVariableName + ".TreeAnalysisObjectCount," +
                    "             'AclAnalysisObjectCount', " + configurationParameter.AnalysisProgressVariableName + ".AclAnalysisObjectCount," +
                    "             'ProcessedTopDownScanObjectCount', " + configurationParameter.AnalysisProgressVariableName + ".ProcessedTopDownScanObjectCount," +
                    "             'ProcessedBottomUpScanObjectCount', " + configurationParameter.AnalysisProgressVariableName + ".ProcessedBottomUpScanObjectCount," +
                    $"             'ProcessedAclObjectCount', {configurationParameter.AnalysisProgressVariableName}.ProcessedAclObjectCount + {resultValue.AclCount}," +
                    $"             'TotalAnalysisResultCount', {configurationParameter.AnalysisProgressVariableName}.TotalAnalysisResultCount + {resultValue.ObjectCount})");

            if (analysisProgressData != null)
            {
                // The combined tree and ACL object count is the denominator of the status message;
                // with 40 and 60 it is 100.
                int analysisObjectCount = ((dynamic)analysisProgressData).TreeAnalysisObjectCount + ((dynamic)analysisProgressData).AclAnalysisObjectCount;

                // The processed figure is capped at the denominator: processed counts of 30, 20
                // and 70 give 120, which is shown as 100 of 100.
                pipelineStorage.SetExecutingTaskStatusMessage(
                        configurationParameter.PipelineId,
                        configurationParameter.PipelineTaskId,
                        160.ToLanguageString(
                            Math.Min(
                                analysisObjectCount,
                                (int)((dynamic)analysisProgressData).ProcessedTopDownScanObjectCount + (int)((dynamic)analysisProgressData).ProcessedBottomUpScanObjectCount + (int)((dynamic)analysisProgressData).ProcessedAclObjectCount),
                            analysisObjectCount,
                            (object)((dynamic)analysisProgressData).TotalAnalysisResultCount,
                            ServiceManager.GetFeature<ICurrentTime>(true).GetCurrentUtcTime()));
            }

            return analysisProgressData;
        }

        /// <summary>
        /// Identifier under which this executor is registered for tasks of this type.
        /// </summary>
        public override string TaskTypeId => "welvanix.analyzer.acl";

        protected override void ExecuteTask(
            TaskConfigurationData taskConfiguration,
            AccessControlListAnalysisTaskParameter parameter,
            AccessControlListAnalysisTaskResult previousValue,
            TaskResultData result,
            AccessControlListAnalysisTaskResult resultValue,
            ManualResetEvent cancelContextEvent,
            ManualResetEvent notLongerAliveTaskEvent,
            ManualResetEvent terminateTaskEngineEvent)
        {
            // The configured value has a default of 200,000, so it is null only when no
            // configuration feature is available; the branch below then applies the same default.
            int? maximumAnalyzerResultCount = ServiceManager.GetFeature<IApplicationConfiguration>(true)?.GetValue<int>("analysis.maxResourcesForAnalyze", 200_000);

            if (maximumAnalyzerResultCount == null)
            {
                maximumAnalyzerResultCount = 200_000;
            }

            LogInfo($"Save Maximum {maximumAnalyzerResultCount} analyzer results to save performance and DB space.");

            // With no analyzer ids in the parameter, the array is empty, no analysis runs and only
            // the counters and status are updated.
            var analyzers =
                parameter.AclAnalyzerIds != null && parameter.AclAnalyzerIds.Length > 0 ?
                ServiceManager
                .GetFeature<IAnalyzerRegistry>(true)
                .GetAnalyzers<IAccessControlListAnalyzer>(parameter.AclAnalyzerIds) :
                Array.Empty<IAccessControlListAnalyzer>();

            // Array order does not matter: IsCanceled only checks whether any of the three events
            // is set.
            var stopEvents = new WaitHandle[3]
            {
                cancelContextEvent,
                notLongerAliveTaskEvent,
                terminateTaskEngineEvent
            };

            var stopwatch = Stopwatch.StartNew();


            // Polls the stop events at most once every two seconds, so frequent calls from the
            // read loops stay cheap. WaitAny with a zero timeout returns WaitTimeout (258) when no
            // event is set, so any smaller value means an event is signalled.
            bool IsCanceled()
            {
                if (stopwatch.Elapsed.TotalSeconds > 2)
                {
                    stopwatch.Restart();

                    return 258 > WaitHandle.WaitAny(stopEvents, 0);
                }

                return false;
            }

            // Sorting by AnalyzerOrder fixes the order in which analyzers run for each ACL; each
            // later analyzer receives the earlier analyzers' results in aclAnalyzerResults.
            Array.Sort(analyzers, delegate (IAccessControlListAnalyzer a1, IAccessControlListAnalyzer a2)
            {
                return a1.AnalyzerOrder.CompareTo(a2.AnalyzerOrder);
            });

            // Results of analyzers that do not need a parent ACL, keyed by ACL id and then by
            // analyzer id; each ACL id is stored once.
            Dictionary<int, Dictionary<string, AnalyzerResultData[]>> aclIdAnalysisDict = new();
            // Results of analyzers that need a parent ACL, keyed by the value from calculateKey,
            // which combines the ACL id and the parent resource id.
            Dictionary<long, Dictionary<string, AnalyzerResultData[]>> childAclIdAndParentIdAnalysisDict = new();
            Guid storeQueryId = Guid.NewGuid();
            // Every ACL read in the first pass, including null ones, by ACL id; addAnalyzerResults
            // uses it to find a resource's ACL for the read-only check.
            var childAclDict = new Dictionary<int, AccessControlListData>();

            // When no analyzer needs a parent ACL, the query is asked not to include one, and the
            // second map stays empty.
            var requireParentAcl = analyzers.Any(analyzer => analyzer.RequireParentAcl);

            // Both counts start at zero so the first setStatus call adds nothing to the progress
            // variable and only reads it.
            resultValue.AclCount = 0;
            resultValue.TotalAclCount = parameter.TotalAclCount;

            resultValue.ObjectCount = 0;
            resultValue.TotalObjectCount = scanStorage.GetResourceCount(parameter.ScanId);

            // A result limit already reached by earlier tasks in the pipeline ends this task
            // before any ACL is queried.
            object analysisProgressData = setStatus(pipelineStorage, parameter, resultValue);

            if (analysisProgressData != null)
            {
                if ((analysisProgressData as dynamic)?.TotalAnalysisResultCount >= maximumAnalyzerResultCount)
                {
                    LogInfo($"More then {maximumAnalyzerResultCount} analyzer results written. Stop analyzes to save DB resources");
                    return;
                }
            }

            var lastTime = currentTime.GetCurrentUtcTime();

            var analyzeStopWatch = Stopwatch.StartNew();
            // Explicit ACL ids take precedence; otherwise a slice of the scan's ACL ids is loaded,
            // starting at FirstAclIdIndex with AclIdCount ids.
            var aclIds = parameter.AclIds ?? scanStorage.GetResourceScanAclIds(parameter.ScanId, parameter.FirstAclIdIndex, parameter.AclIdCount);

            // The receiver stream is named by storeQueryId, and the same id is passed to
            // QueryAccessControlLists, so the rows from that query arrive on this stream.
            using (var childAclConnection = new QueueReceiverStream<AccessControlListQueryResultData>(
                ServiceManager, storeQueryId.ToString(), 120))
            {
                // If the query is not accepted, the first pass is skipped and both maps stay
                // empty, so only the final status update runs.
                if (scanStorage.QueryAccessControlLists(
                    parameter.ScanId,
                    requireParentAcl,
                    new QueryData
                    {
                        Operation = QueryData.ValueInListOperation,
                        Name = "ResourceAclId",
                        Values = aclIds.Select(aclId => $"{aclId}").ToArray()
                    },
                    storeQueryId))
                {
                    var scanInformation = scanStorage.GetScanInformation(parameter.ScanId);
                    // Records which ACL ids have already gone through analyzers that do not need a
                    // parent, so those analyzers run once per ACL id even when it appears in many
                    // rows.
                    HashSet<int> processedAclIds = new();
                    int processedCount = 0;
                    var analyzedAclCount = 0;

                    // This condition checks the stop events on every row and only ends the loop,
                    // so the second pass still runs on the results found so far; IsCanceled
                    // instead throws.
                    while (!cancelContextEvent.WaitOne(0) &&
                           !notLongerAliveTaskEvent.WaitOne(0) &&
                           !terminateTaskEngineEvent.WaitOne(0) && childAclConnection.Read(out var accessControlListResult))
                    {
                        processedCount++;

                        if (IsCanceled())
                        {
                            throw new OperationCanceledException();
                        }

                        // A repeated ACL id overwrites its entry, so TotalAclCount counts distinct
                        // ACL ids read; three rows for ids 7, 7 and 9 give 2.
                        childAclDict[accessControlListResult.ChildAclId] = accessControlListResult.ChildAcl;
                        resultValue.TotalAclCount = childAclDict.Count;

                        if (accessControlListResult.ChildAcl != null)
                        {
                            analyzedAclCount++;

                            // ALLOWED PARENT ACL: Either we required it or it is a newly appear parent acl...
                            var isNewParentAcl = processedAclIds.Add(accessControlListResult.ChildAclId);

                            // Collects every result for this row in analyzer order; it is passed
                            // to each analyzer so later ones can use earlier findings.
                            var aclAnalyzerResults = new List<AnalyzerResultData>();

                            // Results for this row are split by whether the analyzer needs the
                            // parent ACL, since the two kinds are matched to resources by
                            // different keys.
                            Dictionary<string, AnalyzerResultData[]> aclIdAnalyzerResults = new();
                            Dictionary<string, AnalyzerResultData[]> childAclIdAndParentIdAnalyzerResults = new();

                            foreach (var analyzer in analyzers)
                            {
                                // Analyzers that need a parent ACL run on every row, because each
                                // row may have a different parent; the others run only on the
                                // first row for an ACL id.
                                if (isNewParentAcl || analyzer.RequireParentAcl)
                                {
                                    try
                                    {
                                        // Each analyzer gets its own configuration entry by
                                        // analyzer id, the scan start time, the parent id and ACL,
                                        // and the child ACL.
                                        var analysisResults = analyzer.AnalyzeAccessControlLists(
                                            scanInformation.StartTime,
                                            parameter.AnalyzerConfiguration[analyzer.AnalyzerId],
                                            accessControlListResult.ParentId,
                                            accessControlListResult.ParentAcl,
                                            accessControlListResult.ChildAcl,
                                            aclAnalyzerResults);

                                        // Null or empty results leave no entry, so an analyzer
                                        // with no findings adds nothing to either map.
                                        if (analysisResults != null && analysisResults.Length > 0)
                                        {
                                            if (analyzer.RequireParentAcl)
                                            {
                                                childAclIdAndParentIdAnalyzerResults[analyzer.AnalyzerId] = analysisResults;
                                            }
                                            else
                                            {
                                                aclIdAnalyzerResults[analyzer.AnalyzerId] = analysisResults;
                                            }

                                            aclAnalyzerResults.AddRange(analysisResults);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // A failing analyzer is logged and skipped, so the
                                        // remaining analyzers still run for this row.
                                        LogError($"Error while analyzing ACL with analyzer {analyzer?.GetType().Name ?? "UNDEFINED"}: {e}");
                                        continue;
                                    }
                                }
                            }

                            // Only rows with at least one result add entries. The ACL id entry is
                            // kept from the first such row, even if it holds only parent-dependent
                            // results, so the id still joins the second-pass query.
                            if (aclAnalyzerResults.Count > 0)
                            {
                                if (!aclIdAnalysisDict.ContainsKey(accessControlListResult.ChildAclId))
                                {
                                    aclIdAnalysisDict.Add(accessControlListResult.ChildAclId, aclIdAnalyzerResults);
                                }

                                if (requireParentAcl)
                                {
                                    // The parent id from the ACL row is part of the key, so it
                                    // must match the resource's ParentResourceId for the second
                                    // pass to find these results.
                                    var childAclIdAndParentId = calculateKey(accessControlListResult.ChildAclId, accessControlListResult.ParentId);

                                    childAclIdAndParentIdAnalysisDict[childAclIdAndParentId] = childAclIdAndParentIdAnalyzerResults;
                                }
                            }
                        }

                        var utc = currentTime.GetCurrentUtcTime();

                        // Progress is reported at most once per second. In this pass AclCount and
                        // ObjectCount stay zero, so the call mainly reads the shared total to
                        // check the limit.
                        if (utc.Subtract(lastTime).TotalSeconds >= 1)
                        {
                            analysisProgressData = setStatus(pipelineStorage, parameter, resultValue);

                            lastTime = utc;

                            if (analysisProgressData != null)
                            {
                                if ((analysisProgressData as dynamic)?.TotalAnalysisResultCount >= maximumAnalyzerResultCount)
                                {
                                    LogInfo($"More then {maximumAnalyzerResultCount} analyzer results written. Stop analyzes to save DB resources");

                                    return;
                                }
                            }
                        }
                    }
                }
            }

            analyzeStopWatch.Stop();
            analyzeStopWatch = null;

            var updateStopWatch = Stopwatch.StartNew();

            // When neither map has results, the resource pass and its writes are skipped, and the
            // final status adds only an ACL count of zero.
            if (aclIdAnalysisDict.Count > 0 || childAclIdAndParentIdAnalysisDict.Count > 0)
            {
                var analyzersDict = analyzers.ToDictionary(a => a.AnalyzerId, a => a);

                // Both maps give ACL ids: the low 31 bits of each combined key give the ACL id. A
                // key from ACL 5 and parent 3 is 12884901893, and masking it gives 5 again. Ids in
                // both maps are queried once.
                var aclIdTreeAclDataAclArray = aclIdAnalysisDict.Keys.Union(childAclIdAndParentIdAnalysisDict.Keys.Select(childAclIdAndParentId => (int)(childAclIdAndParentId & 0x7fffffff))).Distinct().Select(aclId => aclId.ToString()).ToArray();

                // A new query id gives the resource query its own receiver stream, separate from
                // the ACL query stream.
                storeQueryId = Guid.NewGuid();

                using (var treeAclConnection = new QueueReceiverStream<ResourceData>(
                    ServiceManager, storeQueryId.ToString(), 120))
                {
                    // Asks for all matching resources in one page, starting at index 0 and limited
                    // only by Int32.MaxValue.
                    if (scanStorage.QueryResources(parameter.ScanId, 1, new StorageQueryData
                    {
                        Paging = new QueryResultPagingData
                        {
                            StartIndex = 0,
                            Count = Int32.MaxValue
                        },

                        Query = new QueryData
                        {
                            Operation = QueryData.ValueInListOperation,
                            Name = "ResourceAclId",
                            Values = aclIdTreeAclDataAclArray
                        },
                    }, storeQueryId))
                    {
                        // Buffers results until 250 are collected, then writes them in one call.
                        List<ResourceAnalysisResultData> resourceAnalysisResults = new();

                        var connectorRegistry = ServiceManager.GetFeature<ITechnologyConnectorRegistry>(true);

                        while (treeAclConnection.Read(out var resource))
                        {
                            if (IsCanceled())
                            {
                                throw new OperationCanceledException();
                            }

                            // The resource's technology connector decides in addAnalyzerResults
                            // whether the resource URI is read-only.
                            var connector = connectorRegistry.GetTechnologyConnector(resource.TechnologyId);

                            // Identifies the resource for this result; AnalyzerResults is filled
                            // by addAnalyzerResults and stays empty when no result applies.
                            ResourceAnalysisResultData resourceAnalysisResult = new ResourceAnalysisResultData
                            {
                                ClaimId = resource.ClaimId,
                                TechnologyId = resource.TechnologyId,
                                SystemEntryPointId = resource.SystemEntryPointId,
                                ScanId = parameter.ScanId,
                                ResourceId = resource.ResourceId,
                                ParentResourceId = resource.ParentResourceId,
                                Uri = resource.Uri,
                                AnalysisId = parameter.AnalysisId
                            };

                            if (aclIdAnalysisDict.TryGetValue(resource.AclId, out var analyzerIdAnalyzerResultListDict))
                            {
                                foreach (var analyzerIdAnalyzerResultListKeyValue in analyzerIdAnalyzerResultListDict)
                                {
                                    var analyzerId = analyzerIdAnalyzerResultListKeyValue.Key;

                                    // The RequireParentAcl check makes the ACL-id map supply only
                                    // results from analyzers that do not need a parent; the check
                                    // below makes the combined-key map supply the rest.
                                    if (analyzersDict.TryGetValue(analyzerId, out var accessControlListAnalyzer) &&
                                        !accessControlListAnalyzer.RequireParentAcl)
                                    {
                                        addAnalyzerResults(parameter, childAclDict, connector, analyzerId, accessControlListAnalyzer, resourceAnalysisResult, analyzerIdAnalyzerResultListKeyValue.Value, resource);
                                    }
                                }
                            }

                            // Uses the same layout as the key built in the first pass, with the
                            // resource's parent id as the upper 32 bits.
                            var childAclIdAndParentId = calculateKey(resource.AclId, resource.ParentResourceId);

                            if (childAclIdAndParentIdAnalysisDict.TryGetValue(childAclIdAndParentId, out var analyzerIdAnalyzerResultListDict2))
                            {
                                foreach (var analyzerIdAnalyzerResultListKeyValue in analyzerIdAnalyzerResultListDict2)
                                {
                                    var analyzerId = analyzerIdAnalyzerResultListKeyValue.Key;

                                    if (analyzersDict.TryGetValue(analyzerId, out var accessControlListAnalyzer) &&
                                        accessControlListAnalyzer.RequireParentAcl)
                                    {
                                        addAnalyzerResults(parameter, childAclDict, connector, analyzerId, accessControlListAnalyzer, resourceAnalysisResult, analyzerIdAnalyzerResultListKeyValue.Value, resource);
                                    }
                                }
                            }

                            // Only resources with at least one kept result are written and
                            // counted.
                            if (resourceAnalysisResult.AnalyzerResults.Count > 0)
                            {
                                resourceAnalysisResults.Add(resourceAnalysisResult);

                                if (resourceAnalysisResults.Count >= 250)
                                {
                                    analysisStorage.WriteObjectAnalysisResult(
                                        parameter.AnalysisId,
                                        resourceAnalysisResults.ToArray());
                                    resourceAnalysisResults.Clear();
                                }

                                // Counts resources written since the last progress update;
                                // setStatus adds this to the shared total.
                                resultValue.ObjectCount++;
                            }

                            var utc = currentTime.GetCurrentUtcTime();

                            if (utc.Subtract(lastTime).TotalSeconds >= 1)
                            {
                                analysisProgressData = setStatus(pipelineStorage, parameter, resultValue);

                                // Zeroing after each update stops the same resources from being
                                // added to the total again at the next update.
                                resultValue.ObjectCount = 0;

                                lastTime = utc;

                                if (analysisProgressData != null)
                                {
                                    if ((analysisProgressData as dynamic)?.TotalAnalysisResultCount >= maximumAnalyzerResultCount)
                                    {
                                        LogInfo($"More then {maximumAnalyzerResultCount} analyzer results written. Stop analyzes to save DB resources");

                                        treeAclConnection.Dispose();

                                        return;
                                    }
                                }
                            }
                        }

                        // Writes the last partial batch of fewer than 250 results.
                        if (resourceAnalysisResults.Count > 0)
                        {
                            analysisStorage.WriteObjectAnalysisResult(
                                parameter.AnalysisId,
                                resourceAnalysisResults.ToArray());
                        }
                    }
                }
            }

            // The number of distinct ACL ids with non-parent results is added to the processed ACL
            // count by the last setStatus, along with any ObjectCount not yet reported.
            resultValue.AclCount = aclIdAnalysisDict.Count;

            setStatus(pipelineStorage, parameter, resultValue);
        }

        /// <summary>
        /// Copies the applicable results of one analyzer onto one resource. Each result is cloned,
        /// given a new id, and stamped with the resource's identity. Because results are stored by
        /// analyzer id, a later kept result from the same analyzer replaces an earlier one for this
        /// resource.
        /// </summary>
        private void addAnalyzerResults(
            AccessControlListAnalysisTaskParameter parameter,
            Dictionary<int, AccessControlListData> acls,
            ITechnologyConnector connector,
            string analyzerId,
            IAccessControlListAnalyzer analyzer,
            ResourceAnalysisResultData resourceAnalysisResult,
            AnalyzerResultData[] analyzerResults,
            ResourceData resource)
        {
            foreach (var analyzerResult in analyzerResults)
            {
                // The analyzer decides, with its configuration, whether a result computed for an
                // ACL applies to this specific resource.
                if (analyzer.IsResultApplicableToResource(parameter.AnalyzerConfiguration[analyzer.AnalyzerId], analyzerResult, resource))
                {
                    // The original result may also be applied to other resources that share the
                    // ACL, so only the clone is changed.
                    var analyzerResultData = clone.CloneObject<AnalyzerResultData>(analyzerResult);

                    // Ids come from a sequence named per analysis, and the long value is cast to
                    // int.
                    analyzerResultData.Id = (int)uniqueIdProvider.GetNextId($"welvanix.analysis.{parameter.AnalysisId}", 1000);

                    // Looks up the resource's ACL from the first pass; when the connector reports
                    // the URI as read-only, the analyzer adjusts the copied result.
                    if (connector.ConfigurationConnector.IsReadOnlyUri(resource.Uri, acls[resource.AclId]))
                    {
                        analyzer.HandleReadOnlyObject(
                                   parameter.AnalyzerConfiguration[analyzer.AnalyzerId],
                                   analyzerResultData,
                                   resource);
                    }

                    // Hints and actions are tied to this resource's entry point, technology and
                    // URI.
                    foreach (var hint in analyzerResultData.Hints)
                    {
                        hint.SystemEntryPointId = resource.SystemEntryPointId;
                        hint.TechnologyId = resource.TechnologyId;
                        hint.ObjectUri = resource.Uri;
                    }

                    foreach (var action in analyzerResultData.Actions)
                    {
                        // Each action gets a fresh ModifyActionId, so copies of one result on
                        // different resources have different ids.
                        action.ModifyActionId = Guid.NewGuid();
                        action.SystemEntryPointId = resource.SystemEntryPointId;
                        action.ClaimId = resource.ClaimId;
                        action.TechnologyId = resource.TechnologyId;
                        action.ChangedObjectUri = resource.Uri;
                        action.AnalysisId = parameter.AnalysisId;
                    }

                    if (!string.Equals(resourceAnalysisResult.Uri, resource.Uri, StringComparison.CurrentCultureIgnoreCase))
                    {
                        LogError("PANIK! PANIK!: resourceAnalysisResult.Uri != resource.Uri: " + resourceAnalysisResult.Uri + " != " + resource.Uri);
                    }

                    // Results left with no actions and no hints, for example after read-only
                    // handling, are not attached.
                    if (analyzerResultData.Actions.Length > 0 || analyzerResultData.Hints.Length > 0)
                    {
                        resourceAnalysisResult.AnalyzerResults[analyzerId] = analyzerResultData;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a 64-bit key with the ACL id in the low 32 bits and the parent resource id in the
        /// high 32 bits. The uint cast stops a negative ACL id from filling the high bits: ACL -1
        /// with parent 0 gives 4294967295.
        /// </summary>
        private long calculateKey(int childAclId, int parentResourceId)
        {
            return
            ((long)(uint)childAclId) | (((long)parentResourceId) << 32);
        }
    }
}
