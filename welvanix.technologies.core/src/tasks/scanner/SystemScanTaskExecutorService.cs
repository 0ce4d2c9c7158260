/*
 * Runs a system scan as a task in two passes, chosen by the previous result. The first pass
 * creates a scan record for the distinct relative entry points and a matching analysis, then
 * pauses the task. A later call whose previous result is marked created closes the scan and
 * gathers object, warning and error totals. For pipeline tasks it also writes a status message and
 * a result execution state, judged from per-technology success rates of root resources. Any
 * exception is logged and turned into state 400, while the task still ends as Succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.clone;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.constants;
using welvanix.core.framework.constants.tasks;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed class SystemScanTaskExecutorService : TaskExecutorService<SystemScanTaskParameter, SystemScanTaskResult>
    {
        #region private data members

        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;

        [InjectedService(RunLevel.Startup)]
        private IResourceScanStorage resourceScanStorage;

        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisStorage;

        [InjectedService(RunLevel.Startup)]
        private IResourceStorage resourceStorage;

        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;

        [InjectedService(RunLevel.Startup)]
        private ICredentialStorage credentialStorage;

        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage;

        [InjectedService(RunLevel.Startup)]
        private IScriptStorage scriptStorage;

        [InjectedService(RunLevel.Load)]
        private IScriptExecution scriptExecution;

        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Load)]
        private IThreadCredentialImpersonation threadCredentialImpersonation;

        #endregion

        /// <summary>
        /// Id under which this executor's tasks run; the resource scan workflow schedules its tasks
        /// under welvanix.scanner.resource instead.
        /// </summary>
        public override string TaskTypeId => "welvanix.scanner.system";
        /// <summary>
        /// The first pass ends Paused with IsCreated true on success; a call whose previousValue
        /// has IsCreated true takes the closing branch. Outcomes are carried only by resultValue,
        /// result.TaskState and storage calls; the event arguments are not read here.
        /// </summary>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, SystemScanTaskParameter parameter, SystemScanTaskResult previousValue, TaskResultData result, SystemScanTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            try
            {
                if (previousValue == null || !previousValue.IsCreated)
                {
                    // if this is a scan task which scans all new resources (ScanMode=NewResource)
                    // then set the offset to the max existing resource id of the original scan
                    // if no resources exists yet, no scan needed at all
                    if ((parameter.ScanMode & 4 /*ScanMode=NewResource*/) != 0 && parameter.OriginalScanId > 0)
                    {
                        // ScanMode is tested as a bit here, so any mode with bit 4 set and a
                        // positive OriginalScanId reads the offset. An offset of 0 ends the task
                        // as Failed before any scan is created.
                        resultValue.ResourceIdOffset = resourceScanStorage.GetMaxResourceId(parameter.OriginalScanId);
                        if (resultValue.ResourceIdOffset == 0)
                        {
                            // no scan
                            resultValue.IsCreated = false;
                            result.TaskState = TaskStates.Failed;
                            return;
                        }
                    }

                    // create scan and remove the sub-millisecond ticks from the time
                    var scanTime = new DateTime((currentTime.GetCurrentUtcTime().Ticks / 10000) * 10000, DateTimeKind.Utc);
                    // Dividing by 10000 and multiplying back keeps whole milliseconds, since
                    // 10,000 ticks make one millisecond: a time of 1234.5678 ms past a second is
                    // stored as 1234 ms. The truncated value is also returned in the result.
                    // Duplicate entry points are dropped with the equality comparer before the
                    // scan is created, and a ScanId above zero counts as success.
                    resultValue.ScanId = resourceScanStorage.CreateScan(
                        parameter.UserId, 
                        parameter.ScanMode,
                        scanTime, 
                        parameter.RelativeSystemEntryPoints.Distinct(new RelativeSystemEntryPointEqualityComparer()).ToArray(),
                        parameter.OriginalScanId);

                    if (resultValue.ScanId > 0)
                    {
                        // ScanTime and IsCreated are set only on success. The analysis call below
                        // maps only an exact ScanMode of 4 to 1; a mode combining 4 with other
                        // bits passes through unchanged, unlike the bit test above.
                        resultValue.ScanTime = scanTime;
                        resultValue.IsCreated = true;

                        // create a analysis
                        resultValue.AnalysisId = analysisStorage.CreateAnalysis(parameter.UserId, parameter.ScanMode == 4 /* = NewResources*/ ? 1 /* = Modifications */ : parameter.ScanMode, new ScanInformationData[] { new ScanInformationData { ScanId = resultValue.ScanId } });

                        // more work to do
                        result.TaskState = TaskStates.Paused;
                    }
                    else
                    {
                        // failed, scan was not created correctly
                        resultValue.IsCreated = false;

                        // finished
                        result.TaskState = TaskStates.Failed;
                    }
                }
                else
                {
                    // The identifiers are copied forward from the first pass so the closing result
                    // is complete; nothing is created again.
                    resultValue.IsCreated = true;
                    resultValue.ScanId = previousValue.ScanId;
                    resultValue.ScanTime = previousValue.ScanTime;
                    resultValue.AnalysisId = previousValue.AnalysisId;

                    LogDebug($"Close Scan {resultValue.ScanId} from task {taskConfiguration.Id}");
                    // CloseScan returns the total scanned object count. The warning and error
                    // totals are then read by scan id and drive the 300 and 200 states below.
                    resultValue.TotalScanObjectCount = resourceScanStorage.CloseScan(parameter.PipelineId, parameter.PipelineTaskId, resultValue.ScanId, parameter.OriginalScanId, 1);

                    resultValue.TotalWarningCount = resourceStorage.GetResourceScanWarningCount(resultValue.ScanId);
                    resultValue.TotalErrorCount = resourceStorage.GetResourceScanErrorCount(resultValue.ScanId);

                    // adapt the task result summary for the pipeline
                    if (!string.IsNullOrEmpty(parameter.PipelineTaskId))
                    {
                        // Entry points whose system entry point is missing or has technology id 0
                        // are dropped, and technology id 3 is left out as well. If that leaves
                        // none, the list is rebuilt allowing 3. A null entry is looked up with id
                        // -1.
                        var relativeEntryPoints = parameter.RelativeSystemEntryPoints.Where(rep => { var sepAux = systemStorage.GetSystemEntryPoint(rep?.SystemEntryPointId ?? -1); return sepAux != null && sepAux.TechnologyId != 0 && sepAux.TechnologyId != 3; }).ToArray();
                        if (relativeEntryPoints.Length == 0)
                        {
                            relativeEntryPoints = parameter.RelativeSystemEntryPoints.Where(rep => { var sepAux = systemStorage.GetSystemEntryPoint(rep?.SystemEntryPointId ?? -1); return sepAux != null && sepAux.TechnologyId != 0; }).ToArray();
                        }
                        // Up to five entry points are named one by one, joined with commas. An
                        // entry point whose URI fails ValidateUri shows its Name, or its Uri if
                        // Name is null; otherwise the connector combines the base URI and the
                        // relative URI. Six or more are reported only as a count, for example "7
                        // selected sources".
                        if (relativeEntryPoints.Length <= 5)
                        {
                            taskPipelineStorage.SetExecutingTaskStatusMessage(
                                parameter.PipelineId,
                                parameter.PipelineTaskId,
                                TechnologyLanguageStringResourceService.TechnologyAllStatusScannerFinished.ToLanguageString(string.Join(", ", relativeEntryPoints.Select(rep => { var sep = systemStorage.GetSystemEntryPoint(rep.SystemEntryPointId); var technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(sep.TechnologyId); return !technologyConnector.ConfigurationConnector.ValidateUri(sep.Uri) ? sep.Name ?? sep.Uri : technologyConnector.ConfigurationConnector.CombineUri(sep.Uri, rep.RelativeUri); })), currentTime.GetCurrentUtcTime(), resultValue.TotalScanObjectCount));
                        }
                        else
                        {
                            taskPipelineStorage.SetExecutingTaskStatusMessage(
                                parameter.PipelineId,
                                parameter.PipelineTaskId,
                                TechnologyLanguageStringResourceService.TechnologyAllStatusScannerFinished.ToLanguageString($"{relativeEntryPoints.Length} selected sources", currentTime.GetCurrentUtcTime(), resultValue.TotalScanObjectCount));
                        }

                        // find out how many sites failed their scan
                        var rootResources = resourceStorage.ReadRootResources(resultValue.ScanId);
                        // Starts at 100 and is replaced by the first rule below that matches: 400
                        // for a technology under its minimum success percentage, else 300 for any
                        // errors, else 200 for any warnings.
                        var resultState = 100;
                        // Root resources are grouped by technology id. The counter objects are
                        // references, so incrementing one updates the entry already held in the
                        // dictionary.
                        Dictionary<int, SuccessFailureCounterData> countersByTechnology = [];
                        foreach (var rootResource in rootResources)
                        {
                            if (!countersByTechnology.TryGetValue(rootResource.TechnologyId, out var counters))
                            {
                                counters = new SuccessFailureCounterData();
                                countersByTechnology.Add(rootResource.TechnologyId, counters);
                            }

                            // A root resource fails only when it has errors and no children; one
                            // with errors that has children counts as a success.
                            if (rootResource.Errors != null && rootResource.Errors.Length > 0 && !rootResource.HasChildren)
                            {
                                counters.FailureCounter++;
                            }
                            else
                            {
                                counters.SuccessCounter++;
                            }
                        }

                        // Minimum success percentages for each technology, read from application
                        // configuration.
                        var activeDirectoryMinSuccessMinimum = applicationConfiguration.GetValue("technologies.activeDirectory.scanSuccessMinimumPercentage", 100, 0, 100);
                        var fileSystemMinSuccessMinimum = applicationConfiguration.GetValue("technologies.fileSystem.scanSuccessMinimumPercentage", 75, 0, 100);
                        var windowsServerMinSuccessMinimum = applicationConfiguration.GetValue("technologies.windowsServer.scanSuccessMinimumPercentage", 75, 0, 100);
                        var m365EntraIDMinSuccessMinimum = applicationConfiguration.GetValue("technologies.m365-entraId.scanSuccessMinimumPercentage", 100, 0, 100);

                        // The checks run in this fixed order and stop at the first failure, so
                        // only one technology gets logged. The FailureCounter > 0 test skips
                        // technologies with no failures and keeps the divisor above zero. Integer
                        // division rounds the rate down: 3 successes and 1 failure give 75, which
                        // meets a 75 minimum, while 2 and 1 give 66, which falls short.
                        if (countersByTechnology.TryGetValue((int)TechnologyIds.ActiveDirectory, out var adCounterData) && adCounterData.FailureCounter > 0 && 
                            ((adCounterData.SuccessCounter * 100) / (adCounterData.SuccessCounter + adCounterData.FailureCounter)) < activeDirectoryMinSuccessMinimum)
                        {
                            LogError($"Scan {resultValue.ScanId} failed, because the configured minimum percentage for Active Directory entry points was not reached. Counters: Success = {adCounterData.SuccessCounter}, Failure = {adCounterData.FailureCounter}");
                            resultState = 400;
                        }
                        else if (countersByTechnology.TryGetValue((int)TechnologyIds.FileSystem, out var fsCounterData) && fsCounterData.FailureCounter > 0 &&
                            ((fsCounterData.SuccessCounter * 100) / (fsCounterData.SuccessCounter + fsCounterData.FailureCounter)) < fileSystemMinSuccessMinimum)
                        {
                            LogError($"Scan {resultValue.ScanId} failed, because the configured minimum percentage for File System entry points was not reached. Counters: Success = {fsCounterData.SuccessCounter}, Failure = {fsCounterData.FailureCounter}");
                            resultState = 400;
                        }
                        else if (countersByTechnology.TryGetValue((int)TechnologyIds.WindowsLocalUserManager, out var wsCounterData) && wsCounterData.FailureCounter > 0 &&
                            ((wsCounterData.SuccessCounter * 100) / (wsCounterData.SuccessCounter + wsCounterData.FailureCounter)) < windowsServerMinSuccessMinimum)
                        {
                            LogError($"Scan {resultValue.ScanId} failed, because the configured minimum percentage for Windows Server entry points was not reached. Counters: Success = {wsCounterData.SuccessCounter}, Failure = {wsCounterData.FailureCounter}");
                            resultState = 400;
                        }
                        else if (countersByTechnology.TryGetValue((int)TechnologyIds.EntraId, out var m365CounterData) && m365CounterData.FailureCounter > 0 &&
                            ((m365CounterData.SuccessCounter * 100) / (m365CounterData.SuccessCounter + m365CounterData.FailureCounter)) < m365EntraIDMinSuccessMinimum)
                        {
                            LogError($"Scan {resultValue.ScanId} failed, because the configured minimum percentage for M365 EntraID entry points was not reached. Counters: Success = {m365CounterData.SuccessCounter}, Failure = {m365CounterData.FailureCounter}");
                            resultState = 400;
                        }
                        else if (resultValue.TotalErrorCount > 0)
                        {
                            resultState = 300;
                        }
                        else if (resultValue.TotalWarningCount > 0)
                        {
                            resultState = 200;
                        }

                        // The state is stored both on this task's result and on the pipeline.
                        resultValue.TaskResultExecutionState = resultState;
                        taskPipelineStorage.SetResultExecutionState(parameter.PipelineId, resultState);
                    }

                    // finished
                    result.TaskState = TaskStates.Succeeded;
                }
            }
            catch (Exception e)
            {
                // Failures during create or close are reported through state 400 in the result,
                // while the task itself ends as Succeeded rather than staying Paused.
                LogError($"Fatal error during scan create/close: {e}");
                resultValue.TaskResultExecutionState = 400;

                // finished
                result.TaskState = TaskStates.Succeeded;
            }
        }

        /// <summary>
        /// Mutable per-technology tally of root resources counted as successes or failures.
        /// </summary>
        private sealed class SuccessFailureCounterData
        {
            public int SuccessCounter { get; set; }
            public int FailureCounter { get; set; }
        }
    }
}
