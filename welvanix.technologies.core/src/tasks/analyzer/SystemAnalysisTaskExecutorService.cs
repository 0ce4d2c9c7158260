using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services.communication.stream;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.query;
using welvanix.core.framework.constants.tasks;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.tasks.analyzer
{
    /// <summary>
    /// Task executor service agent executing system analysis tasks.
    /// </summary>
    public sealed class SystemAnalysisTaskExecutorService : TaskExecutorService<SystemAnalysisTaskParameter, SystemAnalysisTaskResult> {
        #region Attributes --------------------------------------------------------------------

        /// <summary>
        /// The injected account storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAccountStorage accountStorage;

        /// <summary>
        /// The injected resource storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IResourceStorage resourceStorage;

        /// <summary>
        /// The injected analysis result write storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisWriteStorage;

        /// <summary>
        /// The injected analyzer registry
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerRegistry analyzerRegistry;

        /// <summary>
        /// The injected analyzer information registry
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;

        /// <summary>
        /// The injected unique id provider.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IUniqueIdProvider uniqueIdProvider;

        /// <summary>
        /// The injected analysis result write storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisResultWriteStorage;

        /// <summary>
        /// The injected task pipeline storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;

        /// <summary>
        /// The injected object serializer.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IObjectSerializer objectSerializer;

        #endregion

        /// <summary>
        /// Gets the task type id of the task agent.
        /// </summary>
        /// <value>The task type id of the task agent.</value>
        public override string TaskTypeId => "welvanix.analyzer.system";

        #region Methods -----------------------------------------------------------------------

        /// <summary>
        /// Executes the task based on the specified task parameter creating an result.
        /// </summary>
        /// <param name="taskConfiguration">The configuration data of the task to execute.</param>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="previousValue">The previously returned task result value, or null if this is the first time the task is being executed.</param>
        /// <param name="result">The result of the task execution.</param>
        /// <param name="resultValue">The current task result value for the task result to create. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="cancelContextEvent">The event to indicate that the entire context has been canceled. The event will be set before the cancelTaskEvent.</param>
        /// <param name="notLongerAliveTaskEvent">The event indicating that the task is not longer alive in the task pipeline. The event will be set before the cancelContextEvent.</param>
        /// <param name="terminateTaskEngineEvent">The event to indicate that the task engine is going to be terminated. The event will be set before the cancelContextEvent.</param>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult previousValue, TaskResultData result, SystemAnalysisTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent) {
            resultValue.AnalysisProgressVariableName = previousValue?.AnalysisProgressVariableName;

            WaitHandle[] stopEvents = new WaitHandle[] { cancelContextEvent, notLongerAliveTaskEvent, terminateTaskEngineEvent };
            Stopwatch stopwatch = Stopwatch.StartNew();

            // First run, or a rerun after the analysis was never marked created: the analysis is
            // set up and the start phase runs. The finish phase below runs on a later execution,
            // when a previous value exists.
            if(previousValue == null || !previousValue.IsCreated) {
                if(parameter.AnalysisId > 0) {
                    resultValue.AnalysisId = parameter.AnalysisId;
                } else {
                    // When no analysis id is given, a new analysis is created. The id is written
                    // back into the parameter because later steps, and the saved records, read
                    // parameter.AnalysisId.
                    resultValue.AnalysisId = parameter.AnalysisId = analysisWriteStorage.CreateAnalysis(0, 0, new[] { new ScanInformationData { ScanId = parameter.ScanId } });
                }

                // Records which analyzers took part in the analysis. Internal analyzers, and ids
                // the information registry does not know (null information), are left out of this
                // list, while they still run below.
                analysisResultWriteStorage.SetAnalysisAnalyzerIds(resultValue.AnalysisId, (parameter.AclAnalyzerIds ?? Array.Empty<string>()).Union(parameter.SystemAnalyzerIds ?? Array.Empty<string>()).Union(parameter.BottomUpAnalyzerIds ?? Array.Empty<string>()).Union(parameter.TopDownAnalyzerIds ?? Array.Empty<string>()).Distinct().Where(analyzerId => analyzerInformationRegistry.GetAnalyzerInformation(analyzerId)?.IsInternal == false).ToArray());

                // The result is marked created before the analyzers run. If the start phase
                // throws, the next execution sees IsCreated and does not create the analysis
                // again.
                resultValue.IsCreated = true;
                this.startAnalysis(parameter, parameter.AnalyzerConfiguration, (parameter.SystemAnalyzerIds ?? Array.Empty<string>()).Union(parameter.TopDownAnalyzerIds ?? Array.Empty<string>()).Union(parameter.BottomUpAnalyzerIds ?? Array.Empty<string>()).Union(parameter.AclAnalyzerIds ?? Array.Empty<string>()).Distinct().ToArray(), resultValue, () => {
                    // Cancellation is polled at most about every 2 seconds. Between polls the
                    // callback reports false without touching the wait handles, so frequent checks
                    // in tight loops stay cheap.
                    if(stopwatch.Elapsed.TotalSeconds > 2) {
                        stopwatch.Restart();
                        // A zero timeout only tests the events without blocking. Any of the three
                        // events being set counts as canceled.
                        return WaitHandle.WaitAny(stopEvents, 0) < WaitHandle.WaitTimeout;
                    }

                    return false;
                });

                // Executing, not Completed, so the engine calls the task again. That later call
                // takes the previousValue branch and runs the finish phase.
                result.TaskState = TaskStates.Executing;
            }

            // This also runs on the first execution whenever an earlier value exists but was not
            // created, so in that case start and finish run back to back in one call.
            if(previousValue != null) {
                resultValue.IsCreated = true;
                if(previousValue.IsCreated)
                    resultValue.AnalysisId = previousValue.AnalysisId;

                this.finishAnalysis(parameter, parameter.AnalyzerConfiguration, (parameter.SystemAnalyzerIds ?? Array.Empty<string>()).Union(parameter.TopDownAnalyzerIds ?? Array.Empty<string>()).Union(parameter.BottomUpAnalyzerIds ?? Array.Empty<string>()).Union(parameter.AclAnalyzerIds ?? Array.Empty<string>()).Distinct().ToArray(), resultValue, () => {
                    if(stopwatch.Elapsed.TotalSeconds > 2) {
                        stopwatch.Restart();
                        return WaitHandle.WaitAny(stopEvents, 0) < WaitHandle.WaitTimeout;
                    }

                    return false;
                });

                // The analysis is closed as successful only if the finish phase did not throw, for
                // example through cancellation.
                analysisWriteStorage.CloseAnalysis(resultValue.AnalysisId, 1);
                result.TaskState = TaskStates.Succeeded;
            }
        }

        #endregion

        #region Methods -----------------------------------------------------------------------
        
        /// <summary>
        /// Starts a analysis using different kind of analyzers.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="analyzerConfiguration">The configuration of the used analyzers.</param>
        /// <param name="analyzerIds">The identifier of the analyzers to use.</param>
        /// <param name="resultValue">The current task result value for the task result to creat. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="isCanceled">Callback to check if the task execution was canceled.</param>
        private void startAnalysis(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration, string[] analyzerIds, SystemAnalysisTaskResult resultValue, Func<bool> isCanceled) {
            // An empty or null id list gives no analyzers. One analyzer may implement several
            // analyzer interfaces and then take part in more than one phase below.
            IAnalyzer[] analyzers = analyzerIds != null && analyzerIds.Length > 0 ? this.analyzerRegistry.GetAnalyzers<IAnalyzer>(analyzerIds) : Array.Empty<IAnalyzer>();
            ISystemAnalyzer[] systemAnalyzers = analyzers.OfType<ISystemAnalyzer>().ToArray();
            IResourceAnalyzer[] resourceAnalyzers = analyzers.OfType<IResourceAnalyzer>().ToArray();
            IAccountAnalyzer[] accountAnalyzers = analyzers.OfType<IAccountAnalyzer>().ToArray();
            
            List<ResourceAnalysisResultData> resourceAnalysisResults = new List<ResourceAnalysisResultData>();

            // Process all system analyzers
            this.processSystemAnalyzers(parameter, analyzerConfiguration, resultValue, isCanceled, systemAnalyzers, resourceAnalysisResults);

            // Process all resource analyzers
            this.processResourceAnalyzers(parameter, analyzerConfiguration, resultValue, isCanceled, resourceAnalyzers, resourceAnalysisResults);

            // Process all account analyzers
            this.processAccountAnalyzers(parameter, analyzerConfiguration, resultValue, isCanceled, accountAnalyzers, resourceAnalysisResults);

            // The last partial batch, under 250 records, is written here. The three phases share
            // one buffer, so results for the same resource from different phases are merged.
            if(resourceAnalysisResults.Count > 0) {
                analysisResultWriteStorage.WriteObjectAnalysisResult(parameter.AnalysisId, resourceAnalysisResults.ToArray());
            }
        }

        /// <summary>
        /// Processes the resources using system analyzers.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="analyzerConfiguration">The configuration of the used analyzers.</param>
        /// <param name="resultValue">The current task result value for the task result to creat. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="isCanceled">Callback to check if the task execution was canceled.</param>
        /// <param name="systemAnalyzers">The system analyzers to use.</param>
        /// <param name="resourceAnalysisResults">The list with collected resource analysis results.</param>
        private void processSystemAnalyzers(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration, SystemAnalysisTaskResult resultValue, Func<bool> isCanceled, ISystemAnalyzer[] systemAnalyzers, List<ResourceAnalysisResultData> resourceAnalysisResults) {
            if(systemAnalyzers.Length > 0) {
                IAnalysisResultWriteStorage analysisResultWriteStorage = this.ServiceManager.GetFeature<IAnalysisResultWriteStorage>();
                IUniqueIdProvider uniqueIdProvider = this.ServiceManager.GetFeature<IUniqueIdProvider>();

                foreach(ISystemAnalyzer systemAnalyzer in systemAnalyzers) {
                    if(isCanceled())
                        throw new OperationCanceledException();

                    // analyzerConfiguration is indexed directly, so every system analyzer id must
                    // have an entry, or a KeyNotFoundException stops the task.
                    systemAnalyzer.StartAnalysis(parameter, resultValue, analyzerConfiguration[systemAnalyzer.AnalyzerId], isCanceled, this.saveAnalysisResult(parameter, uniqueIdProvider, analysisResultWriteStorage, resourceAnalysisResults));
                }
            }
        }

        /// <summary>
        /// Processes the resources using resource analyzers.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="analyzerConfiguration">The configuration of the used analyzers.</param>
        /// <param name="resultValue">The current task result value for the task result to creat. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="isCanceled">Callback to check if the task execution was canceled.</param>
        /// <param name="resourceAnalyzers">The resource analyzers to use.</param>
        /// <param name="resourceAnalysisResults">The list with collected resource analysis results.</param>
        private void processResourceAnalyzers(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration, SystemAnalysisTaskResult resultValue, Func<bool> isCanceled, IResourceAnalyzer[] resourceAnalyzers, List<ResourceAnalysisResultData> resourceAnalysisResults) {
            if(resourceAnalyzers.Length > 0) {
                // Setup initial analysis data
                QueryData combinedQuery = null;
                Dictionary<string, object> resourceAnalyzerConfigurations = new Dictionary<string, object>();
                Dictionary<string, object> resourceAnalyzerContexts = new Dictionary<string, object>();
                Dictionary<string, QueryData> resourceAnalyzerQueries = new Dictionary<string, QueryData>();

                foreach(IResourceAnalyzer resourceAnalyzer in resourceAnalyzers) {
                    // Get configuration for the resource analyzer
                    object resourceAnalyzerConfiguration = resourceAnalyzer.GetResourceAnalyzerConfiguration(parameter, analyzerConfiguration);
                    resourceAnalyzerConfigurations[resourceAnalyzer.AnalyzerId] = resourceAnalyzerConfiguration;

                    // Initialize context for the resource analyzer
                    object resourceAnalyzerContext = resourceAnalyzer.InitializeResourceAnalysis(parameter, resourceAnalyzerConfiguration);
                    resourceAnalyzerContexts[resourceAnalyzer.AnalyzerId] = resourceAnalyzerContext;

                    // Get query used by the resource analyzer to search for resources to analyze
                    QueryData resourceAnalyzerQuery = resourceAnalyzer.GetResourceQuery(resourceAnalyzerConfiguration, resourceAnalyzerContext);
                    resourceAnalyzerQueries[resourceAnalyzer.AnalyzerId] = resourceAnalyzerQuery;

                    // The per-analyzer queries are ORed into one query so storage returns each
                    // matching resource once. Each analyzer's own query is checked again in memory
                    // below. Example: for queries A, B and C the result is Or(Or(A, B), C).
                    combinedQuery = combinedQuery != null ? new QueryData() { Operation = QueryData.OrOperation, FirstOperand = combinedQuery, SecondOperand = resourceAnalyzerQuery } : resourceAnalyzerQuery;
                }

                // Resources are sorted by URI so a paged query returns them in a stable order.
                StorageQueryData storageQuery = new StorageQueryData() { Sorting = new SortQueryResultData() { Name = "ResourceUri", Direction = 0 /* ascending */ }, Query = combinedQuery };

                int queryResourceCount = this.resourceStorage.GetQueryResourceCount(parameter.ScanId, storageQuery);

                Dictionary<string, int> analyzersResourceCount = new Dictionary<string, int>();
                Dictionary<string, int> analyzersResultCount = new Dictionary<string, int>();

                LanguageStringData summarizedAnalyzerStatus = null;
                int currentResourceCount = 0;
                int currentResultCount = 0;

                // Process resources
                if(queryResourceCount > 0) {
                    List<LanguageStringData> analyzersStatus = new List<LanguageStringData>();
                    Stopwatch statusStopwatch = Stopwatch.StartNew();
                    
                    // Resources are fetched in pages of 255 through the query id supplied by the
                    // framework, and each one is handled by the callback.
                    this.ServiceManager.ProcessQueryStorageData<ResourceData>((Guid queryId) => this.resourceStorage.QueryResources(parameter.ScanId, 255, storageQuery, queryId), (resource) => {
                        if(isCanceled())
                            throw new OperationCanceledException();

                        InMemoryResourceQueryProcessor resourceQueryProcessor = new InMemoryResourceQueryProcessor(null, resource);

                        // The status message is rebuilt at most about every 2 seconds.
                        // Per-analyzer statuses are gathered only on those resources.
                        bool updateStatus = statusStopwatch.Elapsed.TotalSeconds > 2;

                        if(updateStatus) {
                            statusStopwatch.Restart();
                            analyzersStatus.Clear();
                        }

                        foreach(IResourceAnalyzer resourceAnalyzer in resourceAnalyzers) {
                            analyzersResourceCount.TryGetValue(resourceAnalyzer.AnalyzerId, out int analyzerResourceCount);
                            analyzersResultCount.TryGetValue(resourceAnalyzer.AnalyzerId, out int analyzerResultCount);

                            // The status is asked for before this resource is counted, so the
                            // counts it sees run one resource behind.
                            LanguageStringData analyzerStatus = resourceAnalyzer.GetStatus(this.ServiceManager, analyzerResourceCount, analyzerResultCount);
                            
                            if(updateStatus && analyzerStatus != null)
                                analyzersStatus.Add(analyzerStatus);

                            try {
                                // Each analyzer only sees resources matching its own query. A
                                // query that cannot be evaluated skips that analyzer for this
                                // resource and does not fail the run.
                                if(!resourceAnalyzerQueries.TryGetValue(resourceAnalyzer.AnalyzerId, out QueryData resourceAnalyzerQuery) || !((InMemoryQueryResult)resourceQueryProcessor.ProcessQuery(resourceAnalyzerQuery)).Result)
                                    continue;
                            } catch(Exception exception) {
                                this.LogDebug($"Error while evaluating resource query for resource analyzer {resourceAnalyzer.AnalyzerId}: {exception}");
                                continue;
                            }

                            ResourceAnalysisResultData[]? analysisResults = null;
                            LanguageStringData analysisException = null;

                            try {
                                // The resource is counted before analysis, so resources whose
                                // analysis threw are included in the analyzer's count.
                                analyzersResourceCount[resourceAnalyzer.AnalyzerId] = analyzerResourceCount + 1;
                                analysisResults = resourceAnalyzer.AnalyzeResource(resultValue, resourceAnalyzerConfigurations[resourceAnalyzer.AnalyzerId], resourceAnalyzerContexts[resourceAnalyzer.AnalyzerId], null, resource);
                                analyzersResultCount[resourceAnalyzer.AnalyzerId] = analyzerResultCount + (analysisResults?.Length ?? 0);
                                currentResultCount += analysisResults?.Length ?? 0;
                            } catch(Exception ex) {
                                // An analyzer failure is turned into an error entry on the
                                // resource rather than stopping the run. Only the exception
                                // message is kept.
                                analysisException = ex.Message.ToLanguageString();
                            }

                            if(analysisResults != null && analysisResults.Length > 0 || analysisException != null) {
                                // When analysis threw, no results exist, so a record holding only
                                // the error is built from the resource's identifying fields.
                                analysisResults ??= new ResourceAnalysisResultData[] { new ResourceAnalysisResultData() {
                                    ScanId = resource.ScanId,
                                    AnalysisId = parameter.AnalysisId,
                                    SystemEntryPointId = resource.SystemEntryPointId,
                                    ParentResourceId = resource.ParentResourceId,
                                    ResourceId = resource.ResourceId,
                                    TechnologyId = resource.TechnologyId,
                                    ClaimId = resource.ClaimId,
                                    Uri = resource.Uri,
                                    Errors = new LanguageStringData[] { analysisException }
                                } };
                                
                                foreach(ResourceAnalysisResultData analysisResult in analysisResults) {
                                    this.saveAnalysisResult(parameter, uniqueIdProvider, analysisResultWriteStorage, resourceAnalysisResults)(analysisResult);
                                }
                            }
                        }

                        // Counts every resource returned by the combined query, whether or not any
                        // analyzer matched it.
                        currentResourceCount++;

                        if(updateStatus) {
                            summarizedAnalyzerStatus = null;

                            foreach(LanguageStringData analyzerStatus in analyzersStatus) {
                                if(summarizedAnalyzerStatus == null) {
                                    summarizedAnalyzerStatus = analyzerStatus;
                                } else {
                                    summarizedAnalyzerStatus = summarizedAnalyzerStatus.Join(", ", analyzerStatus);
                                }
                            }

                            // Four message forms are chosen by whether there were results and
                            // whether any analyzer reported a status. Example: 40 of 100 resources
                            // with 7 results and no status uses SummarizedAnalysisCount(40, 100,
                            // 7).
                            if(summarizedAnalyzerStatus != null && currentResultCount > 0) {
                                summarizedAnalyzerStatus = TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisProgressWithAnalyzerStatusWithResults.ToLanguageString(currentResourceCount, queryResourceCount, currentResultCount, summarizedAnalyzerStatus);
                            } else if(currentResultCount > 0) {
                                summarizedAnalyzerStatus = TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisProgressNoAnalyzerStatusWithResults.ToLanguageString(currentResourceCount, queryResourceCount, currentResultCount);
                            } else if(summarizedAnalyzerStatus != null) {
                                summarizedAnalyzerStatus = TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisProgressWithAnalyzerStatusNoResults.ToLanguageString(currentResourceCount, queryResourceCount, summarizedAnalyzerStatus);
                            } else {
                                summarizedAnalyzerStatus = TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisProgressNoAnalyzerStatusNoResults.ToLanguageString(currentResourceCount, queryResourceCount);
                            }

                            this.taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, summarizedAnalyzerStatus);
                        }
                    });
                }

                // The final status is rebuilt from each analyzer's completed counts and no longer
                // uses the last progress text.
                summarizedAnalyzerStatus = null;

                // Finish all resource analyzers
                foreach(IResourceAnalyzer resourceAnalyzer in resourceAnalyzers) {
                    analyzersResourceCount.TryGetValue(resourceAnalyzer.AnalyzerId, out int analyzerResourceCount);
                    analyzersResultCount.TryGetValue(resourceAnalyzer.AnalyzerId, out int analyzerResultCount);

                    LanguageStringData analyzerStatus = resourceAnalyzer.GetStatus(this.ServiceManager, analyzerResourceCount, analyzerResultCount);

                    if(analyzerStatus != null) {
                        if(summarizedAnalyzerStatus == null) {
                            summarizedAnalyzerStatus = analyzerStatus;
                        } else {
                            summarizedAnalyzerStatus = summarizedAnalyzerStatus.Join(", ", analyzerStatus);
                        }
                    }

                    // Each analyzer is finished even if an earlier one failed, so all of them get
                    // their finish call.
                    try {
                        resourceAnalyzer.FinishResourceAnalysis(resourceAnalyzerConfigurations[resourceAnalyzer.AnalyzerId], resourceAnalyzerContexts[resourceAnalyzer.AnalyzerId]);
                    } catch(Exception exception) {
                        this.LogDebug($"Error while finishing resource analyzer {resourceAnalyzer.AnalyzerId}: {exception}");
                    }
                }

                // Cleanup context
                foreach(KeyValuePair<string, object> resourceAnalyzerContext in resourceAnalyzerContexts) {
                    // Contexts are disposed only after every analyzer has finished, because a
                    // finish call may still use its context.
                    if(resourceAnalyzerContext.Value is IDisposable disposableContext) {
                        try {
                            disposableContext.Dispose();
                        } catch(Exception exception) {
                            this.LogDebug($"Error while disposing resource analyzer {resourceAnalyzerContext.Key} context: {exception}");
                        }
                    }
                }

                // The final message uses the same four-way choice as the progress text, with the
                // total resource count only.
                this.taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, (summarizedAnalyzerStatus != null && currentResultCount > 0) ? TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisResultWithAnalyzerStatusWithResults.ToLanguageString(queryResourceCount, currentResultCount, summarizedAnalyzerStatus) : (currentResultCount > 0 ? TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisResultNoAnalyzerStatusWithResults.ToLanguageString(queryResourceCount, currentResultCount) : (summarizedAnalyzerStatus != null ? TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisResultWithAnalyzerStatusNoResults.ToLanguageString(queryResourceCount, summarizedAnalyzerStatus) : TechnologyLanguageStringResourceService.TechnologySystemResourceAnalysisResultNoAnalyzerStatusNoResults.ToLanguageString(queryResourceCount))));
            }
        }

        /// <summary>
        /// Processes the accounts using account analyzers.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="analyzerConfiguration">The configuration of the used analyzers.</param>
        /// <param name="resultValue">The current task result value for the task result to creat. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="isCanceled">Callback to check if the task execution was canceled.</param>
        /// <param name="accountAnalyzers">The resource analyzers to use.</param>
        /// <param name="resourceAnalysisResults">The list with collected resource analysis results.</param>
        private void processAccountAnalyzers(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration, SystemAnalysisTaskResult resultValue, Func<bool> isCanceled, IAccountAnalyzer[] accountAnalyzers, List<ResourceAnalysisResultData> resourceAnalysisResults) {
            if(accountAnalyzers.Length > 0) {
                // Setup initial analysis data
                QueryData combinedQuery = null;
                Dictionary<string, object> accountAnalyzerConfigurations = new Dictionary<string, object>();
                Dictionary<string, object> accountAnalyzerContexts = new Dictionary<string, object>();
                Dictionary<string, QueryData> accountAnalyzerQueries = new Dictionary<string, QueryData>();

                foreach(IAccountAnalyzer accountAnalyzer in accountAnalyzers) {
                    // Get configuration for the account analyzer
                    object accountAnalyzerConfiguration = accountAnalyzer.GetAccountAnalyzerConfiguration(parameter, analyzerConfiguration);
                    accountAnalyzerConfigurations[accountAnalyzer.AnalyzerId] = accountAnalyzerConfiguration;

                    // Initialize context for the account analyzer
                    object accountAnalyzerContext = accountAnalyzer.InitializeAccountAnalysis(parameter, accountAnalyzerConfiguration);
                    accountAnalyzerContexts[accountAnalyzer.AnalyzerId] = accountAnalyzerContext;

                    // Get query used by the account analyzer to search for accounts to analyze
                    QueryData accountAnalyzerQuery = accountAnalyzer.GetAccountQuery(accountAnalyzerConfiguration, accountAnalyzerContext);
                    accountAnalyzerQueries[accountAnalyzer.AnalyzerId] = accountAnalyzerQuery;

                    combinedQuery = combinedQuery != null ? new QueryData() { Operation = QueryData.OrOperation, FirstOperand = combinedQuery, SecondOperand = accountAnalyzerQuery } : accountAnalyzerQuery;
                }

                Guid accountQueryId = Guid.NewGuid();
                // The receive stream is opened, with its queue name taken from the query id,
                // before the query is issued, so accounts sent into that queue are not missed. 120
                // is passed to the stream as given.
                using(QueueReceiverStream<AccountData> accountQueryStream = new QueueReceiverStream<AccountData>(this.ServiceManager, accountQueryId.ToString(), 120)) {
                    // DateTime.MaxValue is passed as the time argument. The stream is read only
                    // when the query reports more than zero accounts.
                    if(this.accountStorage.QueryAccounts(DateTime.MaxValue, new StorageQueryData() { Sorting = new SortQueryResultData() { Name = "AccountName", Direction = 0 /* ascending */ }, Query = combinedQuery }, accountQueryId) > 0) {
                        while(accountQueryStream.Read(out AccountData account)) {
                            if(isCanceled())
                                throw new OperationCanceledException();

                            InMemoryAccountQueryProcessor accountQueryProcessor = new InMemoryAccountQueryProcessor(this.objectSerializer, 1 /* scanned accounts, no relation */, null, account);
                            // One record is built per account and shared by every analyzer that
                            // matches it. It is saved once after the analyzer loop.
                            ResourceAnalysisResultData? analysisResult = null;

                            foreach(IAccountAnalyzer accountAnalyzer in accountAnalyzers) {
                                try {
                                    if(!accountAnalyzerQueries.TryGetValue(accountAnalyzer.AnalyzerId, out QueryData accountAnalyzerQuery) || !((InMemoryQueryResult)accountQueryProcessor.ProcessQuery(accountAnalyzerQuery)).Result)
                                        continue;
                                } catch(Exception exception) {
                                    this.LogDebug($"Error while evaluating account query for account analyzer {accountAnalyzer.AnalyzerId}: {exception}");
                                    continue;
                                }

                                AnalyzerResultData? accountAnalyzerResult = null;
                                LanguageStringData analysisException = null;

                                try {
                                    accountAnalyzerResult = accountAnalyzer.AnalyzeAccount(resultValue, accountAnalyzerConfigurations[accountAnalyzer.AnalyzerId], accountAnalyzerContexts[accountAnalyzer.AnalyzerId], account);
                                } catch(Exception ex) {
                                    analysisException = ex.Message.ToLanguageString();
                                }

                                if(accountAnalyzerResult != null || analysisException != null) {
                                    // Findings are stored against the account's resource, so that
                                    // resource is looked up by id. If it is not found, the
                                    // findings and errors for this account are dropped.
                                    ResourceData? resource = this.ServiceManager.ReceiveQueryStorageData<ResourceData>((Guid resourceQueryId) => this.resourceStorage.QueryResources(account.ScanId, 0, new StorageQueryData() { Query = new QueryData() { Name = "ResourceId", Value = account.ResourceId.ToString() } }, resourceQueryId)).FirstOrDefault();

                                    if(resource != null) {
                                        analysisResult ??= new ResourceAnalysisResultData() {
                                            ScanId = resource.ScanId,
                                            AnalysisId = parameter.AnalysisId,
                                            SystemEntryPointId = resource.SystemEntryPointId,
                                            ParentResourceId = resource.ParentResourceId,
                                            ResourceId = resource.ResourceId,
                                            TechnologyId = resource.TechnologyId,
                                            ClaimId = resource.ClaimId,
                                            Uri = resource.Uri
                                        };

                                        if(accountAnalyzerResult != null)
                                            analysisResult.AnalyzerResults[accountAnalyzer.AnalyzerId] = accountAnalyzerResult;

                                        // Errors from several analyzers on the same account are
                                        // collected into one record.
                                        if(analysisException != null)
                                            analysisResult.Errors = analysisResult.Errors.Add(analysisException);
                                    }
                                }
                            }

                            // Called for every account. The save callback returns at once when no
                            // analyzer produced anything.
                            this.saveAnalysisResult(parameter, uniqueIdProvider, analysisResultWriteStorage, resourceAnalysisResults)(analysisResult);
                        }
                    }
                }

                // Finish all account analyzers
                foreach(IAccountAnalyzer accountAnalyzer in accountAnalyzers) {
                    try {
                        accountAnalyzer.FinishAccountAnalysis(accountAnalyzerConfigurations[accountAnalyzer.AnalyzerId], accountAnalyzerContexts[accountAnalyzer.AnalyzerId]);
                    } catch(Exception exception) {
                        this.LogDebug($"Error while finishing account analyzer {accountAnalyzer.AnalyzerId}: {exception}");
                    }
                }

                // Cleanup context
                foreach(KeyValuePair<string, object> accountAnalyzerContext in accountAnalyzerContexts) {
                    if(accountAnalyzerContext.Value is IDisposable disposableContext) {
                        try {
                            disposableContext.Dispose();
                        } catch(Exception exception) {
                            this.LogDebug($"Error while disposing account analyzer {accountAnalyzerContext.Key} context: {exception}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finishes a analysis using different kind of analyzers.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="analyzerConfiguration">The configuration of the used analyzers.</param>
        /// <param name="analyzerIds">The identifier of the analyzers to use.</param>
        /// <param name="resultValue">The current task result value for the task result to creat. The instance is the same as the return value of the TaskResult property of the provided result instance.</param>
        /// <param name="isCanceled">Callback to check if the task execution was canceled.</param>
        private void finishAnalysis(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration, string[] analyzerIds, SystemAnalysisTaskResult resultValue, Func<bool> isCanceled) {
            // Only system analyzers have a finish phase. Resource and account analyzers are
            // finished within the start phase.
            ISystemAnalyzer[] systemAnalyzers = analyzerIds != null && analyzerIds.Length > 0 ? this.analyzerRegistry.GetAnalyzers<ISystemAnalyzer>(analyzerIds) : Array.Empty<ISystemAnalyzer>();

            if(systemAnalyzers.Length > 0) {     
                List<ResourceAnalysisResultData> resourceAnalysisResults = new List<ResourceAnalysisResultData>();
                IAnalysisResultWriteStorage analysisResultWriteStorage = this.ServiceManager.GetFeature<IAnalysisResultWriteStorage>();
                IUniqueIdProvider uniqueIdProvider = this.ServiceManager.GetFeature<IUniqueIdProvider>();

                foreach(ISystemAnalyzer systemAnalyzer in systemAnalyzers) {
                    if(isCanceled())
                        throw new OperationCanceledException();

                    systemAnalyzer.FinishAnalysis(parameter, resultValue, analyzerConfiguration[systemAnalyzer.AnalyzerId], isCanceled, this.saveAnalysisResult(parameter, uniqueIdProvider, analysisResultWriteStorage, resourceAnalysisResults));
                }

                // This phase uses its own buffer, so its results are not merged with records
                // written during the start phase.
                if(resourceAnalysisResults.Count > 0) {
                    analysisResultWriteStorage.WriteObjectAnalysisResult(parameter.AnalysisId, resourceAnalysisResults.ToArray());
                }
            }
        }

        /// <summary>
        /// Callback for handling collected analysis results.
        /// </summary>
        /// <param name="parameter">The task parameter used for creating the task result.</param>
        /// <param name="uniqueIdProvider">The unique id provider.</param>
        /// <param name="analysisResultWriteStorage">The analysis result write storage.</param>
        /// <param name="resourceAnalysisResults">The list with collected resource analysis results.</param>
        private Action<ResourceAnalysisResultData?> saveAnalysisResult(SystemAnalysisTaskParameter parameter, IUniqueIdProvider uniqueIdProvider, IAnalysisResultWriteStorage analysisResultWriteStorage, List<ResourceAnalysisResultData> resourceAnalysisResults) {

            // Returns a closure over the shared buffer rather than saving directly, so system
            // analyzers can push results through it while they run. All callers within one phase
            // must pass the same list so that merging and batching span the whole phase.
            return (result) => {
                // Null results are ignored. The account path passes null for accounts that matched
                // no analyzer or whose resource could not be found.
                if(result == null)
                    return;

                // The analysis id is overwritten here, whatever the analyzer set, so every saved
                // record belongs to the current analysis.
                result.AnalysisId = parameter.AnalysisId;

                foreach(AnalyzerResultData analyzerResult in result.AnalyzerResults.Values) {
                    // Every analyzer result gets a fresh id from a counter scoped to this
                    // analysis, for example "welvanix.analysis.42" when the analysis id is 42. The
                    // id is assigned before merging, so results folded into an existing record
                    // still have consumed an id.
                    analyzerResult.Id = (Int32)uniqueIdProvider.GetNextId($"welvanix.analysis.{parameter.AnalysisId}");
                }

                // Results are merged per resource, keyed by scan id plus resource id, so several
                // analyzers reporting on one resource end up in a single record. The lookup is a
                // linear scan over the buffer, but the buffer never holds more than 250 entries
                // because it is flushed at that size.
                ResourceAnalysisResultData? existingResult = resourceAnalysisResults.FirstOrDefault(r => r.ScanId == result.ScanId && r.ResourceId == result.ResourceId);

                if(existingResult == null) {
                    resourceAnalysisResults.Add(result);
                } else {
                    // Null warning or error arrays on the existing record are treated as empty
                    // before the new entries are appended.
                    existingResult.Warnings = (existingResult.Warnings ?? Array.Empty<LanguageStringData>()).AddRange(result.Warnings);
                    existingResult.Errors = (existingResult.Errors ?? Array.Empty<LanguageStringData>()).AddRange(result.Errors);

                    foreach(KeyValuePair<string, AnalyzerResultData> analyzerEntry in result.AnalyzerResults) {
                        if(!existingResult.AnalyzerResults.TryGetValue(analyzerEntry.Key, out AnalyzerResultData? existingAnalyzerData)) {
                            existingResult.AnalyzerResults.Add(analyzerEntry.Key, analyzerEntry.Value);
                        } else {
                            // When the same analyzer reports twice for one resource, child counts
                            // are summed and actions and hints are appended. Its other fields keep
                            // the values from the first report.
                            existingAnalyzerData.ChildrenResultCount += analyzerEntry.Value.ChildrenResultCount;
                            existingAnalyzerData.Actions = (existingAnalyzerData.Actions ?? Array.Empty<welvanix.technologies.core.data.modification.ModifyActionData>()).AddRange(analyzerEntry.Value.Actions);
                            existingAnalyzerData.Hints = (existingAnalyzerData.Hints ?? Array.Empty<AnalyzerHintData>()).AddRange(analyzerEntry.Value.Hints);
                        }
                    }
                }

                // Flush threshold: once 250 distinct resource records are buffered they are
                // written as one batch and the buffer is emptied. A resource already written in an
                // earlier batch is not merged again, so it can appear in a later batch as a
                // separate record.
                if(resourceAnalysisResults.Count >= 250) {
                    analysisResultWriteStorage.WriteObjectAnalysisResult(parameter.AnalysisId, resourceAnalysisResults.ToArray());
                    resourceAnalysisResults.Clear();
                }
            };
        }

        #endregion
    }
}
