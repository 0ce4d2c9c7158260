/*
 * Analyzes a scanned resource and its descendants as a tree. The tree is loaded from resource
 * storage down to a computed depth, and configured analyzers run over it top-down, plus bottom-up
 * when bottom-up analyzers are configured. ExecuteTask sizes the tree, builds it with the two
 * buildObjectTree overloads and drives traverseObjectTree, which calls analyzeObject and through
 * it analyzeTopDown or analyzeBottomUp for each node. An ObjectTreeAnalyzerContext created per
 * execution holds the analyzers and the stored per-resource results, and hands out result ids for
 * all these calls. Resources whose children lie beyond the depth limit are reported in
 * NextAnalysisObjects; with such a cut-off and bottom-up analyzers, the task pauses after the
 * top-down pass and does the bottom-up pass on a later execution that supplies a previous result.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.analyzer
{
    public sealed class ObjectTreeAnalysisTaskExecutorService : TaskExecutorService<ObjectTreeAnalysisTaskParameter, ObjectTreeAnalysisTaskResult>
    {
        /// <summary>
        /// Storage the tree is read from: both the descendant collection and the root's parent
        /// resource.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IResourceStorage scanStorage;

        public override string TaskTypeId
        {
            get { return "welvanix.analyzer.object"; }
        }

        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ObjectTreeAnalysisTaskParameter parameter, ObjectTreeAnalysisTaskResult? previousValue, TaskResultData result, ObjectTreeAnalysisTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            // The context is disposed when the using block ends, including on the early return.
            // Counts from it are therefore copied into resultValue inside the block.
            using (var analyzerContext = new ObjectTreeAnalyzerContext(parameter.AnalysisId, parameter.ScanId, parameter.TopDownAnalyzerIds, parameter.BottomUpAnalyzerIds, ServiceManager))
            {
                var resourceDepth = parameter.AnalysisResource.Depth + parameter.CurrentAnalysisDepth;
                // Every analyzer in the context needs an AnalyzerConfiguration entry under its own
                // id, because the dictionary indexer is used here and in the analyze methods.
                var analyzerDepth = analyzerContext.Analyzers.Values.Max(analyzer => analyzer.GetMaxFolderLevel(ServiceManager, parameter.AnalyzerConfiguration[analyzer.AnalyzerId]));
                // This flag is true only when no analyzer is applicable to the resource, and in
                // that case the task completes without analysis.
                var noAnalyzerApplicable = !analyzerContext.Analyzers.Values.Any(analyzer => analyzer.IsApplicable(ServiceManager, parameter.AnalyzerConfiguration[analyzer.AnalyzerId], parameter.AnalysisResource));
                // Example: resource depth 3 and CurrentAnalysisDepth 2 give resourceDepth 5. With
                // a deepest analyzer folder level of 4, maxTreeDepth is min(5, 4) - 3 = 1, so one
                // level of descendants is read. An analyzer maximum of 3 or less yields zero or
                // less and ends the task here.
                var maxTreeDepth = Math.Min(resourceDepth, analyzerDepth) - parameter.AnalysisResource.Depth;
                if (maxTreeDepth <= 0 || noAnalyzerApplicable)
                {
                    result.TaskState = TaskStates.Succeeded;
                    return;
                }
                // Both locals are shared by the two passes, so when both passes run in one
                // execution the tree is built only once.
                List<NextAnalysisObjectData>? nextParentAnalysisObjects = null;
                ObjectTreeData<ResourceData>? objectTree = null;
                // With no previous result the top-down pass runs. A non-null previousValue skips
                // straight to the bottom-up pass.
                if (previousValue == null)
                {
                    // Build object tree
                    nextParentAnalysisObjects = new List<NextAnalysisObjectData>();
                    objectTree = buildObjectTree(scanStorage, parameter.AnalysisResource, nextParentAnalysisObjects, maxTreeDepth);
                    resultValue.AnalyzedTopDownObjectCount = traverseObjectTree(analyzerContext, parameter, null, resultValue, true, objectTree);
                    resultValue.NextAnalysisObjects = nextParentAnalysisObjects.ToArray();
                    resultValue.State = 1; // analyzed top-down
                    resultValue.AnalysisResultCount = analyzerContext.AnalysisResultCount;
                    // Paused remains only for an incomplete tree. A complete tree falls through to
                    // the bottom-up block below, which sets Succeeded.
                    result.TaskState = (parameter.BottomUpAnalyzerIds?.Length > 0) ? TaskStates.Paused : TaskStates.Succeeded;
                    // A tree with no cut-off nodes lets resultValue stand in for the previous
                    // value, so the bottom-up pass runs in this same execution.
                    if (!isIncompleteTree(objectTree))
                    {
                        previousValue = resultValue;
                    }
                }
                if (previousValue != null)
                {
                    if (parameter.BottomUpAnalyzerIds?.Length > 0)
                    {
                        // Analyze object tree from bottom (children) to top (parent)
                        nextParentAnalysisObjects = nextParentAnalysisObjects ?? new List<NextAnalysisObjectData>();
                        // The tree is rebuilt on a later execution because objectTree is local to
                        // each call. The refilled nextParentAnalysisObjects is not written to
                        // resultValue on this path.
                        objectTree = objectTree ?? buildObjectTree(scanStorage, parameter.AnalysisResource, nextParentAnalysisObjects, maxTreeDepth);
                        resultValue.AnalyzedBottomUpObjectCount = traverseObjectTree(analyzerContext, parameter, previousValue, resultValue, false, objectTree);
                    }
                    resultValue.AnalysisResultCount = analyzerContext.AnalysisResultCount;
                    resultValue.State = 2; // analyzed bottom-up
                    result.TaskState = TaskStates.Succeeded;
                }
            }
        }

        /// <summary>
        /// Null Children marks a node where buildObjectTree stopped because its container children
        /// lay beyond the depth limit. The root and every fully read node get an array, which may
        /// be empty.
        /// </summary>
        private bool isIncompleteTree(ObjectTreeData<ResourceData> objectTree)
        {
            return objectTree.Children == null || objectTree.Children.Any(isIncompleteTree);
        }

        /// <summary>
        /// Reads all descendants up to maxTreeDepth levels in one storage call, then assembles the
        /// tree in memory. The root carries its own parent resource for the analyzers, and
        /// FirstOrDefault leaves that parent null when the read returns nothing.
        /// </summary>
        private ObjectTreeData<ResourceData> buildObjectTree(IResourceStorage storage, ResourceData analysisResource, List<NextAnalysisObjectData> nextParentAnalysisObjects, int maxTreeDepth)
        {
            var resourceCollection = storage.ReadChildrenResourceCollection(analysisResource.ScanId, analysisResource.ResourceId, maxTreeDepth);
            var directChildrenResources = resourceCollection.GetDirectChildrenResources(analysisResource.ResourceId, false);
            var childrenTreeItems = new List<ObjectTreeData<ResourceData>>(directChildrenResources.Length);
            foreach (var directChildrenResource in directChildrenResources)
            {
                var childTreeItem = new ObjectTreeData<ResourceData>
                {
                    Parent = analysisResource,
                    Object = directChildrenResource,
                    Children = null
                };
                buildObjectTree(resourceCollection, childTreeItem, nextParentAnalysisObjects);
                childrenTreeItems.Add(childTreeItem);
            }
            return new ObjectTreeData<ResourceData>
            {
                Parent = storage.ReadResources(analysisResource.ScanId, new int[] { analysisResource.ParentResourceId }).FirstOrDefault(),
                Object = analysisResource,
                Children = childrenTreeItems.ToArray()
            };
        }

        /// <summary>
        /// Fills treeItem.Children from the already loaded collection, recursing into each child. A
        /// node with no loaded children but HasContainerChildren set is at the cut-off: it is
        /// queued for later analysis and its Children stay null. A node without container children
        /// gets an empty array.
        /// </summary>
        private void buildObjectTree(ResourceCollectionData resourceCollection, ObjectTreeData<ResourceData> treeItem, List<NextAnalysisObjectData> nextParentAnalysisObjects)
        {
            var directChildrenResources = resourceCollection.GetDirectChildrenResources(treeItem.Object.ResourceId, true);
            var childrenTreeItems = new List<ObjectTreeData<ResourceData>>(directChildrenResources.Length);
            if (directChildrenResources.Length == 0 && treeItem.Object.HasContainerChildren)
            {
                nextParentAnalysisObjects.Add(new NextAnalysisObjectData
                {
                    ScanId = treeItem.Object.ScanId,
                    ResourceId = treeItem.Object.ResourceId
                });
            }
            else
            {
                foreach (var directChildrenResource in directChildrenResources)
                {
                    var childTreeItem = new ObjectTreeData<ResourceData>
                    {
                        Parent = treeItem.Object,
                        Object = directChildrenResource,
                        Children = null
                    };
                    buildObjectTree(resourceCollection, childTreeItem, nextParentAnalysisObjects);
                    childrenTreeItems.Add(childTreeItem);
                }
                treeItem.Children = childrenTreeItems.ToArray();
            }
        }

        /// <summary>
        /// This returns the number of nodes visited, counting this node as 1, in either direction.
        /// </summary>
        private int traverseObjectTree(ObjectTreeAnalyzerContext objectTreeAnalyzerContext, ObjectTreeAnalysisTaskParameter parameter, ObjectTreeAnalysisTaskResult? previousValue, ObjectTreeAnalysisTaskResult resultValue, bool topDownDirection, ObjectTreeData<ResourceData> objectTree)
        {
            // Example: a root with two children, each having one child, returns 1 + (1 + 1) + (1 +
            // 1) = 5.
            var analyzedCount = 1;
            if (topDownDirection)
            {
                // Analyze object tree from top (parent) to bottom (children)
                var resourceAnalysisResult = analyzeObject(objectTreeAnalyzerContext, parameter, true, objectTree.Parent, objectTree.Object, objectTree.Children?.Select(ot => ot.Object).ToArray() ?? Array.Empty<ResourceData>());
                // Only records holding at least one analyzer result are stored, so resources
                // without findings leave no record in the context.
                if (resourceAnalysisResult.AnalyzerResults.Count > 0)
                {
                    objectTreeAnalyzerContext.AddResourceAnalysisResult(resourceAnalysisResult);
                }
                if (objectTree.Children != null)
                {
                    foreach (var childTreeObject in objectTree.Children)
                    {
                        analyzedCount += traverseObjectTree(objectTreeAnalyzerContext, parameter, null, resultValue, true, childTreeObject);
                    }
                }
            }
            else
            {
                // Analyze object tree from bottom (children) to top (parent)
                if (objectTree.Children != null)
                {
                    // Children go first so their stored results exist when analyzeBottomUp fetches
                    // them for this node.
                    foreach (var childTreeObject in objectTree.Children)
                    {
                        analyzedCount += traverseObjectTree(objectTreeAnalyzerContext, parameter, null, resultValue, false, childTreeObject);
                    }
                }
                // Null Children become an empty array, so a cut-off node looks childless to
                // bottom-up analyzers.
                var resourceAnalysisResult = analyzeObject(objectTreeAnalyzerContext, parameter, false, objectTree.Parent, objectTree.Object, objectTree.Children?.Select(ot => ot.Object).ToArray() ?? Array.Empty<ResourceData>());
                if (resourceAnalysisResult.AnalyzerResults.Count > 0)
                {
                    objectTreeAnalyzerContext.AddResourceAnalysisResult(resourceAnalysisResult);
                }
            }
            return analyzedCount;
        }

        /// <summary>
        /// Top-down always starts a fresh record. Bottom-up reuses the record already stored in the
        /// context for the resource, so its findings join the top-down ones; it starts a fresh
        /// record only when none is stored.
        /// </summary>
        private ResourceAnalysisResultData analyzeObject(ObjectTreeAnalyzerContext context, ObjectTreeAnalysisTaskParameter parameter, bool topDownDirection, ResourceData parent, ResourceData resource, ResourceData[] childrenResources)
        {
            ResourceAnalysisResultData resourceAnalysisResult;
            if (topDownDirection)
            {
                // Analyze object from top (parent) to bottom (children)
                resourceAnalysisResult = createObjectAnalysisResult(resource, parameter.AnalysisId);
                analyzeTopDown(context, parameter.AnalyzerConfiguration, parameter.TopDownAnalyzerIds, parent, resource, resourceAnalysisResult);
            }
            else
            {
                // Analyze object from bottom (children) to top (parent)
                resourceAnalysisResult = context.GetResourceAnalysisResult(resource.ResourceId) ?? createObjectAnalysisResult(resource, parameter.AnalysisId);
                analyzeBottomUp(context, parameter.AnalyzerConfiguration, parameter.BottomUpAnalyzerIds, resource, childrenResources, resourceAnalysisResult);
            }
            return resourceAnalysisResult;
        }

        /// <summary>
        /// Copies the resource's identifying fields and the analysis id; the analyze methods add
        /// the analyzer results afterwards.
        /// </summary>
        private ResourceAnalysisResultData createObjectAnalysisResult(ResourceData resource, int analysisId)
        {
            return new ResourceAnalysisResultData
            {
                AnalysisId = analysisId,
                ScanId = resource.ScanId,
                ClaimId = resource.ClaimId,
                TechnologyId = resource.TechnologyId,
                SystemEntryPointId = resource.SystemEntryPointId,
                ParentResourceId = resource.ParentResourceId,
                ResourceId = resource.ResourceId,
                Uri = resource.Uri
            };
        }

        /// <summary>
        /// Runs analyzers in the order of topDownAnalyzerIds, and a null or empty list runs
        /// nothing. Each id must name a context analyzer implementing ITopDownResourceTreeAnalyzer,
        /// or the lookup or Cast throws. Because the same record is passed to each analyzer, later
        /// analyzers see results added by earlier ones.
        /// </summary>
        private void analyzeTopDown(ObjectTreeAnalyzerContext context, IDictionary<string, object> analyzerConfiguration, string[] topDownAnalyzerIds, ResourceData parentResource, ResourceData resource, ResourceAnalysisResultData resourceAnalysisResult)
        {
            var analyzers = topDownAnalyzerIds?.Length > 0
                ? topDownAnalyzerIds.Select(analyzerId => context.Analyzers[analyzerId]).Cast<ITopDownResourceTreeAnalyzer>().ToArray()
                : Array.Empty<ITopDownResourceTreeAnalyzer>();
            if (analyzers.Length != 0)
            {
                foreach (var analyzer in analyzers)
                {
                    var analyzerResult = analyzer.AnalyzeTopDownResource(context.ServiceManager, analyzerConfiguration[analyzer.AnalyzerId], parentResource, resource, resourceAnalysisResult);
                    if (analyzerResult != null)
                    {
                        // Each non-null result gets a fresh id from the context and replaces any
                        // earlier result of the same analyzer on this record.
                        analyzerResult.Id = context.GetNextAnalysisResultId();
                        resourceAnalysisResult.AnalyzerResults[analyzer.AnalyzerId] = analyzerResult;
                    }
                }
            }
        }

        /// <summary>
        /// Same id rules as analyzeTopDown, for IBottomUpObjectTreeAnalyzer. Each analyzer also
        /// receives the node's children and their stored results.
        /// </summary>
        private void analyzeBottomUp(ObjectTreeAnalyzerContext context, IDictionary<string, object> analyzerConfiguration, string[] bottomUpAnalyzerIds, ResourceData resource, ResourceData[] childrenResources, ResourceAnalysisResultData resourceAnalysisResult)
        {
            var analyzers = bottomUpAnalyzerIds?.Length > 0
                ? bottomUpAnalyzerIds.Select(analyzerId => context.Analyzers[analyzerId]).Cast<IBottomUpObjectTreeAnalyzer>().ToArray()
                : Array.Empty<IBottomUpObjectTreeAnalyzer>();
            if (analyzers.Length != 0)
            {
                // Fetched once per node, before any analyzer runs; this relies on the post-order
                // traversal having stored the children's results.
                var childrenResourceAnalysisResults = context.GetResourceChildrenAnalysisResults(resource.ResourceId);
                foreach (var analyzer in analyzers)
                {
                    var analyzerResult = analyzer.AnalyzeBottomUpResource(context.ServiceManager, analyzerConfiguration[analyzer.AnalyzerId], resource, resourceAnalysisResult, childrenResources, childrenResourceAnalysisResults);
                    if (analyzerResult != null)
                    {
                        analyzerResult.Id = context.GetNextAnalysisResultId();
                        resourceAnalysisResult.AnalyzerResults[analyzer.AnalyzerId] = analyzerResult;
                    }
                }
            }
        }
    }
}
