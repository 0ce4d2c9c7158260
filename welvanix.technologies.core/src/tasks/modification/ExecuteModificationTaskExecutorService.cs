/*
 * Runs the actions of one modify action sequence for a modification, in the order they are stored,
 * one after another. Each action is handed to an executor picked by its action id. Most executors
 * call the technology's modification connector; the two script actions go through script storage
 * and script execution instead. A resource connection is shared by consecutive actions with the
 * same credential and technology, and any exception becomes a result rather than ending the task.
 * Results are kept by action id so a rerun skips finished actions. After each action, warnings and
 * errors are sent as pipeline messages; documentation is buffered and written in batches, and a
 * progress status is set at intervals and at the end. A fatal result code fails the task and stops
 * the loop.
 */
namespace welvanix.technologies.core.tasks.modification
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.constants.services;
    using welvanix.core.framework.constants.tasks;
    using welvanix.core.framework.data;
    using welvanix.core.framework.data.io;
    using welvanix.core.framework.data.localization;
    using welvanix.core.framework.data.scripting;
    using welvanix.core.framework.data.security;
    using welvanix.core.framework.data.tasks;
    using welvanix.core.framework.extensions;
    using welvanix.core.framework.interfaces.environment;
    using welvanix.core.framework.interfaces.scripting;
    using welvanix.core.framework.interfaces.security;
    using welvanix.core.framework.interfaces.tasks;
    using welvanix.core.framework.services.tasks.taskEngine;
    using welvanix.core.framework.stuff;
    using welvanix.technologies.core.constants;
    using welvanix.technologies.core.data;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.modification;
    using welvanix.technologies.core.extensions;
    using welvanix.technologies.core.interfaces.configuration;
    using welvanix.technologies.core.interfaces.connector;
    using welvanix.technologies.core.interfaces.documentation;
    using welvanix.technologies.core.interfaces.modification;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using welvanix.technologies.core.services.localization;

    /// <summary>
    /// ModifyTaskParameter selects the modification and the action sequence. ModifyTaskResult holds
    /// the per-action results, and ExecuteTask reads the previous value's results to decide which
    /// actions still need to run.
    /// </summary>
    public sealed class ExecuteModificationTaskExecutorService : TaskExecutorService<ModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// Maps a modify action id to the method that runs it. Every executor takes the same six
        /// arguments and returns the results of one action. There may be several ModifyResultData
        /// entries, each naming in ObjectUri the object it concerns.
        /// </summary>
        private readonly Dictionary<Int32, Func<ITechnologyModificationConnector, IDisposable, ModifyActionData, ModifyActionVariablesData, SystemEntryPointData, ModificationInformationData, ModifyResultData[]>> modifyActionExecutors;

        /// <summary>
        /// The code below uses these fields without null checks, so each must be set before
        /// ExecuteTask runs; this class itself only gives them null.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage = null;

        /// <summary>
        /// Provides the modification information, the action sequence and its actions. A failed
        /// modification is also finished through it.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IModificationStorage modificationStorage = null;

        /// <summary>
        /// Resolves a technology id to its connector, which supplies both the modification
        /// connector and the resource connector.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry = null;

        [InjectedService(RunLevel.Load)]
        private IThreadCredentialImpersonation threadImpersonation = null;

        /// <summary>
        /// Documentation is written through this storage and read back for progress statistics
        /// through documentationReadStorage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IDocumentationWriteStorage documentationWriteStorage = null;

        [InjectedService(RunLevel.Startup)]
        private IDocumentationReadStorage documentationReadStorage = null;

        /// <summary>
        /// Receives the task messages and the status text for a pipeline and task id.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage = null;

        /// <summary>
        /// Provides the UTC timestamps for documentation writes and the status text.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime = null;

        /// <summary>
        /// Supplies the host name written with each documentation batch.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IEnvironment environment = null;

        /// <summary>
        /// Used only to turn a ScriptUser name into a credential id.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private ICredentialStorage credentialStorage = null;

        /// <summary>
        /// Stores and deletes temporary scripts for inline code, loads stored scripts by id and
        /// deletes execution results.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IScriptStorage scriptStorage = null;

        [InjectedService(RunLevel.Load)]
        private IScriptExecution scriptExecution = null;

        /// <summary>
        /// Script actions do not call the modification connector, so ExecuteTask lets them through
        /// even when the technology's connector does not list them as supported.
        /// </summary>
        private readonly Int32[] connectorIndependentActionIds = new int[] { ModifyActionIds.ExecuteScriptCode, ModifyActionIds.ExecuteScript };

        /// <summary>
        /// Both script action ids map to executeExecuteScript, which tells them apart by switching
        /// on ActionId. If an action id is missing here, the dictionary indexer in ExecuteTask
        /// throws, and the executor catch turns that into a failed result.
        /// </summary>
        public ExecuteModificationTaskExecutorService()
        {
            this.modifyActionExecutors = new Dictionary<Int32, Func<ITechnologyModificationConnector, IDisposable, ModifyActionData, ModifyActionVariablesData, SystemEntryPointData, ModificationInformationData, ModifyResultData[]>>
            {
                { ModifyActionIds.CreateObject, this.executeCreateObject },
                { ModifyActionIds.DeleteObject, this.executeDeleteObject },
                { ModifyActionIds.MoveObject, this.executeMoveObject },
                { ModifyActionIds.ChangeGroupMembers, this.executeChangeGroupMembers },
                { ModifyActionIds.ChangeObjectProperties, this.executeChangeObjectProperties },
                { ModifyActionIds.ChangeObjectAcl, this.executeChangeObjectAcl },
                { ModifyActionIds.ChangeObjectAclInheritance, this.executeChangeObjectAclInheritance },
                { ModifyActionIds.ExecuteScriptCode, this.executeExecuteScript },
                { ModifyActionIds.ExecuteScript, this.executeExecuteScript },
            };
        }

        /// <summary>
        /// Fixed string that identifies the task type this executor handles.
        /// </summary>
        public override string TaskTypeId
        {
            get { return "welvanix.modification.execute"; }
        }

        /// <summary>
        /// previousValue is null or holds the result of an earlier run of the same task.
        /// resultValue is filled in place, and its ModifyActionResults decides which actions still
        /// run. result.TaskState ends as Succeeded unless a fatal result code appears, even when
        /// the loop stops early because an event was set.
        /// </summary>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ModifyTaskParameter parameter, ModifyTaskResult previousValue, TaskResultData result, ModifyTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            // Entry points are cached per id so the storage is read only once per task.
            Dictionary<Int32, SystemEntryPointData> systemEntryPoints = new Dictionary<Int32, SystemEntryPointData>();

            // Read once and passed to every executor; its ModificationId goes into connector calls
            // and into results.
            var modificationInformation = this.modificationStorage.GetModificationInformation(parameter.ModificationId);

            // An empty sequence id means there is nothing to run. The task then only succeeds.
            var modifyActionSequence = parameter.ModifyActionSequenceId.Equals(Guid.Empty)
                ? null
                : this.modificationStorage.GetModifyActionSequence(parameter.ModificationId, parameter.ModifyActionSequenceId);

            // Set before the loop so the task succeeds with no actions, with every action skipped,
            // or with only warnings and non-fatal errors. An exception caught around the loop does
            // not change it either; only a fatal result code does.
            result.TaskState = TaskStates.Succeeded;

            if (modifyActionSequence != null)
            {
                // Actions run in the order of this list. The order matters for connection reuse,
                // because a connection is reopened each time consecutive actions differ in
                // credential or technology.
                var modifyActions = this.modificationStorage.GetModifyActionsList(parameter.ModificationId, modifyActionSequence.ModifyActionIds);
                // Warning and error messages, grouped by changed object URI, for the current
                // action only. Both dictionaries are cleared once sent, so they never hold
                // messages of two actions.
                var changedObjectWarningMessages = new Dictionary<string, LanguageStringData[]>();
                var changedObjectErrorMessages = new Dictionary<string, LanguageStringData[]>();
                // Buffers results across actions for documentation. It is written when it holds
                // 100 or more entries and once more after the loop, so results of a failed or
                // stopped run are still documented.
                var documentationResults = new List<ModifyResultData>();
                // Paces the progress status updates inside the loop.
                var documentationStopwatch = Stopwatch.StartNew();
                // These start values make the first action's change check differ, so a connection
                // is opened for it, as long as its credential or technology id is not -1.
                Int32 lastCredentialId = -1;
                Int32 lastTechnologyId = -1;
                // Owned by this method. It is disposed whenever the credential or technology
                // changes, and in the finally block after the loop.
                IDisposable resourceConnection = null;

                // A positive comment id in the parameter overrides the one carried over from the
                // previous run.
                resultValue.UserCommentId = parameter.UserCommentId > 0 ? parameter.UserCommentId : (previousValue != null ? previousValue.UserCommentId : resultValue.UserCommentId);
                // Reusing the previous dictionary keeps earlier results in the task result, and
                // new results go into the same instance. A resumed run therefore both skips and
                // reports the actions that are already done.
                resultValue.ModifyActionResults = previousValue?.ModifyActionResults ?? new Dictionary<Guid, ModifyResultData[]>();

                try
                {
                    foreach (var modifyAction in modifyActions)
                    {
                        // Cancellation is checked only between actions, with WaitOne(0) so it does
                        // not block. An action that has started always finishes.
                        if ((((cancelContextEvent != null) && cancelContextEvent.WaitOne(0)) == true)
                            || (((notLongerAliveTaskEvent != null) && notLongerAliveTaskEvent.WaitOne(0)) == true)
                            || (((terminateTaskEngineEvent != null) && terminateTaskEngineEvent.WaitOne(0)) == true))
                        {
                            // Stopping here leaves result.TaskState as it was set before the loop.
                            // The buffered documentation and the final status are still written
                            // after the loop.
                            break;
                        }

                        // Actions that already have a result from a previous run of this task are
                        // skipped, so a resumed task goes on where it stopped. Only actions whose
                        // results were stored below count as done.
                        if (resultValue.ModifyActionResults.ContainsKey(modifyAction.ModifyActionId) == false)
                        {
                            // The connector is resolved for every action, script actions included.
                            // Its resource connector opens the connection, and its error mappers
                            // are used if an executor throws.
                            var technologyConnector = this.technologyConnectorRegistry.GetTechnologyConnector(modifyAction.TechnologyId);
                            var modificationConnector = technologyConnector.ModificationConnector;

                            // Script actions run without the technology connector, so they pass
                            // this check even when the connector does not list them.
                            if ((modificationConnector.SupportedModifyActionIds.Contains(modifyAction.ActionId) == false)
                                && (this.connectorIndependentActionIds.Contains(modifyAction.ActionId) == false))
                            {
                                // An unsupported action gets no result. It is not stored in
                                // ModifyActionResults and will be tried again if the task runs
                                // again.
                                LogWarning(String.Format("The modify action '{0}' is not supported by technology {1}!", modifyAction.ActionId, modifyAction.TechnologyId));

                                continue;
                            }

                            // Looked up only after the support check, so an unsupported action
                            // never loads its entry point.
                            if (systemEntryPoints.TryGetValue(modifyAction.SystemEntryPointId, out var systemEntryPoint) == false)
                            {
                                systemEntryPoint = this.systemStorage.GetSystemEntryPoint(modifyAction.SystemEntryPointId);
                                systemEntryPoints[modifyAction.SystemEntryPointId] = systemEntryPoint;
                            }

                            // Assigned on every path below: by the executor, by its catch or by
                            // the outer catch, so it is always set before the classification loop.
                            ModifyResultData[] modifyResults;

                            // A using block with a null variable is allowed. Nothing is disposed
                            // when the block ends.
                            using (IDisposable impersonation = null)
                            {
                                try
                                {
                                    // One resource connection is kept open across consecutive
                                    // actions that use the same credential and technology. It is
                                    // closed and reopened only when the credential id or the
                                    // technology changes, so sorting actions by credential saves
                                    // reconnects.
                                    if (lastCredentialId != systemEntryPoint.CredentialId || lastTechnologyId != modifyAction.TechnologyId)
                                    {
                                        // The old connection is disposed before the variable is
                                        // replaced, because this variable is the only reference
                                        // the method keeps to it.
                                        resourceConnection?.Dispose();

                                        // The ids are updated before opening, so the next action
                                        // is compared against this credential and technology. For
                                        // example, actions with credentials 5, 5, 7 on one
                                        // technology open, reuse, then dispose and reopen.
                                        lastCredentialId = systemEntryPoint.CredentialId;
                                        lastTechnologyId = modifyAction.TechnologyId;
                                        // The ?? keeps the connection non-null, so executors and
                                        // the error mappers always get an object to work with.
                                        resourceConnection = (
                                            technologyConnector.ResourceConnector.OpenResourceConnection(base.ServiceManager,
                                            ResourceConnectionScope.ClaimAccountReferences,
                                            systemEntryPoint.Uri,
                                            systemEntryPoint.CredentialId) ?? new EmptyDisposable()
                                            );
                                    }

                                    try
                                    {
                                        // Variables are matched by ModifyActionId. With no list or
                                        // no match, an empty variables object with no values is
                                        // passed, so an executor never gets null here.
                                        modifyResults = this.modifyActionExecutors[modifyAction.ActionId](
                                            modificationConnector,
                                            resourceConnection,
                                            modifyAction,
                                            parameter.ModifyActionsVariables?.FirstOrDefault(mav => mav.ModifyActionId.Equals(modifyAction.ModifyActionId)) ??
                                            new ModifyActionVariablesData()
                                            {
                                                ModifyActionId = modifyAction.ModifyActionId,
                                                VariableValues = new PropertyData[0]
                                            },
                                            systemEntryPoint,
                                            modificationInformation);

                                        // Connectors may leave fields empty. Missing ids, the
                                        // object URI and the technology are filled from the
                                        // action, and values the connector did set are kept.
                                        foreach (var modifyActionResult in modifyResults)
                                        {
                                            if (modifyActionResult.ModifyActionId.Equals(Guid.Empty)) modifyActionResult.ModifyActionId = modifyAction.ModifyActionId;
                                            if (modifyActionResult.ModificationId == 0) modifyActionResult.ModificationId = modificationInformation.ModificationId;
                                            if (String.IsNullOrEmpty(modifyActionResult.ObjectUri)) modifyActionResult.ObjectUri = modifyAction.ChangedObjectUri;
                                            if (modifyActionResult.ClaimId == 0) modifyActionResult.ClaimId = modifyAction.ClaimId;
                                            if (modifyActionResult.TechnologyId == 0) modifyActionResult.TechnologyId = modifyAction.TechnologyId;
                                            if (modifyActionResult.SystemEntryPointId == 0) modifyActionResult.SystemEntryPointId = modifyAction.SystemEntryPointId;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Executor failures are logged with the full exception and
                                        // turned into one unfinished result. Its codes come from
                                        // the connector's three mappers, which get the same
                                        // connection and action. For example, a create action
                                        // without ResourceCreateName ends here.
                                        LogError(String.Format("Error during executing modify action {0} (action = {1}, pipeline = {2}, task {3}: {4}", modifyAction.ModifyActionId, modifyAction.ActionId, parameter.PipelineId, parameter.PipelineTaskId, ex));

                                        modifyResults = new[] {
                                            new ModifyResultData() {
                                                ModifyActionId = modifyAction.ModifyActionId,
                                                IsFinished = false,
                                                ModificationId = modificationInformation.ModificationId,
                                                SystemEntryPointId = modifyAction.SystemEntryPointId,
                                                ClaimId = modifyAction.ClaimId,
                                                TechnologyId = modifyAction.TechnologyId,
                                                ObjectUri = modifyAction.ChangedObjectUri,
                                                ResultCode = modificationConnector.ResultCodeMapper(base.ServiceManager, resourceConnection, modifyAction, ex),
                                                NativeErrorCode = modificationConnector.NativeErrorCodeMapper(base.ServiceManager, resourceConnection, modifyAction, ex),
                                                NativeErrorMessage = modificationConnector.NativeErrorMessageMapper(base.ServiceManager, resourceConnection, modifyAction, ex)
                                                }
                                            };
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Reached when disposing or opening the connection throws, or
                                    // when one of the mappers in the inner catch throws. Only the
                                    // message is logged. The result uses EndpointNotReachable with
                                    // the calling thread's last platform error code and its system
                                    // message text.
                                    LogError(String.Format("Error during executing modify action {0} (action = {1}, pipeline = {2}, task {3}: {4}", modifyAction.ModifyActionId, modifyAction.ActionId, parameter.PipelineId, parameter.PipelineTaskId, ex.Message));

                                    modifyResults = new[] {
                                            new ModifyResultData() {
                                                ModifyActionId = modifyAction.ModifyActionId,
                                                IsFinished = false,
                                                ModificationId = modificationInformation.ModificationId,
                                                SystemEntryPointId = modifyAction.SystemEntryPointId,
                                                ClaimId = modifyAction.ClaimId,
                                                TechnologyId = modifyAction.TechnologyId,
                                                ObjectUri = modifyAction.ChangedObjectUri,
                                                ResultCode = ModifyResultCodes.EndpointNotReachable,
                                                NativeErrorCode = Marshal.GetLastWin32Error(),
                                                NativeErrorMessage = new Win32Exception(Marshal.GetLastWin32Error()).Message
                                        }
                                    };
                                }
                            }

                            // Each result is sorted once. Success adds nothing, a code in
                            // WarningCodes becomes a warning message, and any other code becomes
                            // an error message. A code listed in both WarningCodes and
                            // FatalErrorCodes counts only as a warning, because the warning check
                            // comes first.
                            foreach (var modifyResult in modifyResults)
                            {
                                if (modifyResult.ResultCode != ModifyResultCodes.Success)
                                {
                                    if (ModifyResultCodes.WarningCodes.Contains(modifyResult.ResultCode))
                                    {
                                        // Messages are keyed by the action's ChangedObjectUri, not
                                        // by the result's ObjectUri, so results on other objects
                                        // are grouped under the changed object. The result's own
                                        // URI still appears in the message text.
                                        if (changedObjectWarningMessages.TryGetValue(modifyAction.ChangedObjectUri, out var objectMessages) == false)
                                        {
                                            objectMessages = Array.Empty<LanguageStringData>();
                                        }

                                        // The action name is looked up in
                                        // ActionLanguageResourceIds by ActionId, and the native
                                        // message and code are added to the text.
                                        var message = TechnologyLanguageStringResourceService.TechnologyAllModifyWarningFailed.ToLanguageString(
                                                ModifyActionIds.ActionLanguageResourceIds[modifyAction.ActionId].ToLanguageString(),
                                                modifyResult.ObjectUri,
                                                modifyResult.NativeErrorMessage,
                                                modifyResult.NativeErrorCode);

                                        // The array returned by Add is what gets stored back into
                                        // the dictionary on the next line.
                                        objectMessages = objectMessages.Add(message);
                                        changedObjectWarningMessages[modifyAction.ChangedObjectUri] = objectMessages;
                                    }
                                    else
                                    {
                                        // Errors use the same per-object grouping as warnings,
                                        // keyed by the changed object URI.
                                        if (changedObjectErrorMessages.TryGetValue(modifyAction.ChangedObjectUri, out var objectMessages) == false)
                                        {
                                            objectMessages = Array.Empty<LanguageStringData>();
                                        }

                                        var message = TechnologyLanguageStringResourceService.TechnologyAllModifyErrorFailed.ToLanguageString(
                                                ModifyActionIds.ActionLanguageResourceIds[modifyAction.ActionId].ToLanguageString(),
                                                modifyResult.ObjectUri,
                                                modifyResult.NativeErrorMessage,
                                                modifyResult.NativeErrorCode);

                                        // Only errors on the changed object itself are added to
                                        // the task's error list. Errors on other objects, for
                                        // example group members, appear only in the per-object
                                        // messages.
                                        if (modifyResult.ObjectUri.Equals(modifyAction.ChangedObjectUri, StringComparison.OrdinalIgnoreCase))
                                        {
                                            // Starts from an empty array when Errors is null and
                                            // grows by one entry for each error on the changed
                                            // object itself, across all actions of this run. The
                                            // URI comparison ignores case.
                                            result.Errors = (result.Errors ?? Array.Empty<LanguageStringData>()).Add(message);
                                        }

                                        objectMessages = objectMessages.Add(message);
                                        changedObjectErrorMessages[modifyAction.ChangedObjectUri] = objectMessages;

                                        // A fatal code sets the task state to Failed. The loop
                                        // then stops after this action's results have been stored
                                        // and its messages sent.
                                        if (ModifyResultCodes.FatalErrorCodes.Contains(modifyResult.ResultCode))
                                        {
                                            LogDebug(String.Format("Modify action result code {0} -> Task FAILED!", modifyResult.ResultCode));
                                            // Nothing later sets the state back to Succeeded, so
                                            // one fatal result fails the whole task.
                                            result.TaskState = TaskStates.Failed;
                                        }
                                    }
                                }
                            }

                            // Results are stored even when they report failure, so a resumed run
                            // does not retry failed actions. Only unsupported actions, which never
                            // reach this point, are tried again.
                            documentationResults.AddRange(modifyResults);
                            resultValue.ModifyActionResults[modifyAction.ModifyActionId] = modifyResults;

                            // Messages are sent after every action and then cleared, so each
                            // message reaches the pipeline exactly once.
                            if ((changedObjectWarningMessages.Count > 0) || (changedObjectErrorMessages.Count > 0))
                            {
                                // Both message sets are tagged with the entry point's technology
                                // id.
                                taskPipelineStorage.AddExecutingTaskMessages(parameter.PipelineId, parameter.PipelineTaskId,
                                    toTaskMessages(systemEntryPoint.TechnologyId, changedObjectWarningMessages),
                                    toTaskMessages(systemEntryPoint.TechnologyId, changedObjectErrorMessages));

                                changedObjectWarningMessages.Clear();
                                changedObjectErrorMessages.Clear();
                            }

                            // Progress is updated at most every 5 seconds during the loop, and
                            // once more after it ends.
                            if (documentationStopwatch.Elapsed >= TimeSpan.FromSeconds(5))
                            {
                                this.setModificationStatus(parameter);

                                // Restarting after an update makes the next 5-second interval
                                // start from this update.
                                documentationStopwatch.Restart();
                            }

                            if (result.TaskState == TaskStates.Failed)
                            {
                                // The failure check comes before the batch check, so on failure
                                // the buffer is not written here; the write after the loop covers
                                // it.
                                LogWarning("Failed task result -> Abort modify task execution!");

                                break;
                            }
                            else if (documentationResults.Count >= 100)
                            {
                                // Written with the user comment id, the host name and the current
                                // UTC time. The buffer is then cleared so the same results are not
                                // documented twice.
                                documentationWriteStorage.WriteModifyDocumentation(resultValue.UserCommentId, this.environment.HostName, this.currentTime.GetCurrentUtcTime(), documentationResults.ToArray(), parameter.SaveModificationDetails);

                                documentationResults.Clear();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception here ends the loop, but the documentation, the status and the
                    // Failed handling below still run.
                    Console.WriteLine(ex.Message);
                    LogError("Error while modification: " + ex);
                }
                finally
                {
                    // The last open connection is closed even if the loop throws.
                    resourceConnection?.Dispose();
                }

                // Writes whatever the loop left buffered, including the results of an action that
                // failed the task.
                if (documentationResults.Count > 0)
                {
                    documentationWriteStorage.WriteModifyDocumentation(resultValue.UserCommentId, this.environment.HostName, this.currentTime.GetCurrentUtcTime(), documentationResults.ToArray(), parameter.SaveModificationDetails);
                }

                // The final status is set after the last documentation write.
                this.setModificationStatus(parameter);

                // The modification is marked finished at 100 only when the task failed. On success
                // it is left as it is.
                if (result.TaskState == TaskStates.Failed)
                {
                    this.modificationStorage.FinishModification(parameter.ModificationId, 100);
                }
            }
        }

        /// <summary>
        /// Each URI's message list becomes one message per entry, all tagged with the URI and the
        /// technology, and the lists are then merged into one flat array.
        /// </summary>
        private TaskPipelineTaskMessageData[] toTaskMessages(Int32 technologyId, Dictionary<String, LanguageStringData[]> uriMessages)
        {
            // The seed list is shared by all steps and then returned, so an empty dictionary gives
            // an empty array. For example, {a: [m1, m2], b: [m3]} yields three messages: two
            // referring to a and one to b.
            return uriMessages
                .Select(kvp => kvp.Value
                    .Select(msg => new TaskPipelineTaskMessageData()
                    {
                        RelatedObjectReference = kvp.Key,
                        RelatedObjectTechnologyId = technologyId,
                        RelatedObjectType = 2 /* modification message */,
                        Message = new MessageData()
                        {
                            Message = msg,
                            TechnologyId = technologyId
                        },
                    }))
                .Aggregate(new List<TaskPipelineTaskMessageData>(), (list, messages) =>
                {
                    list.AddRange(messages);
                    return list;
                })
                .ToArray();
        }

        /// <summary>
        /// Builds a status text from the modification's execution statistic and the totals in the
        /// parameter, and stores it as the executing task's status message.
        /// </summary>
        private void setModificationStatus(ModifyTaskParameter parameter)
        {
            // The status update is best effort. Any failure is swallowed so it cannot break the
            // modification.
            try
            {
                {
                    // The counts are read per modification id, not worked out from the results of
                    // this run.
                    var stat = this.documentationReadStorage.GetModificationExecutionStatistic(parameter.ModificationId);
                    var totalProblemCount = parameter.TotalProblemCount;
                    // Counts are capped at the totals so the percentage never goes above 100. For
                    // example, 3 errors + 8 successes with 10 total gives 10/10 = 100%.
                    var currentProblemCount = Math.Min(stat.ErrorProblemCount + stat.SuccessProblemCount, totalProblemCount);

                    var totalModifyActionCount = parameter.TotalModifyActionCount;
                    var currentModifyActionCount = Math.Min(stat.ErrorActionCount + stat.SuccessActionCount, totalModifyActionCount);

                    // Integer division rounds down, so 7 of 9 gives 77. A total of zero gives 0%
                    // instead of dividing by zero.
                    var optimizedPercentage = totalProblemCount > 0 ? 100 * currentProblemCount / totalProblemCount : 0;
                    // Actions follow the same rule as problems: 4 of 8 actions gives 50, and a
                    // total of zero gives 0.
                    var executedPercentage = totalModifyActionCount > 0 ? 100 * currentModifyActionCount / totalModifyActionCount : 0;

                    // The arguments go to the language string in this order: problem percentage
                    // and counts, action percentage and counts, the error action count, and the
                    // current UTC time.
                    var modificationStatus = TechnologyLanguageStringResourceService.TechnologyAllStatusModificationExecution.ToLanguageString(
                        optimizedPercentage, currentProblemCount, totalProblemCount,
                        executedPercentage, currentModifyActionCount, totalModifyActionCount,
                        stat.ErrorActionCount,
                        this.currentTime.GetCurrentUtcTime());

                    this.taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, modificationStatus);
                }
            }
            catch { }
        }

        /// <summary>
        /// The inherit-ACL flag is !found | value. A missing parameter gives true, and a present
        /// one passes its own value, so the flag is false only when the parameter is set to false.
        /// </summary>
        private ModifyResultData[] executeCreateObject(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            // Name and object type are required and throw ArgumentException when missing. The
            // executor caller turns that into a failed result. Missing properties mean an empty
            // array.
            return modifyConnector.CreateObject(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<String>("ResourceCreateName", out var creationResourceName) ? creationResourceName : throw new ArgumentException("ResourceCreateName"),
                modifyAction.ActionParameters.TryGetValue<Int32>("ResourceCreateObjectType", out var creationResourceObjectType) ? creationResourceObjectType : throw new ArgumentException("ResourceCreateObjectType"),
                modifyAction.ActionParameters.TryGetValue<PropertyData[]>("ResourceCreateProperties", out var creationResourceProperties) ? creationResourceProperties : Array.Empty<PropertyData>(),
                !modifyAction.ActionParameters.TryGetValue<Boolean>("ResourceCreateInheritAcl", out var creationInheritAcl) | creationInheritAcl);
        }

        /// <summary>
        /// Only the changed object URI is passed; no action parameters are read.
        /// </summary>
        private ModifyResultData[] executeDeleteObject(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            return modifyConnector.DeleteObject(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri);
        }

        /// <summary>
        /// Moves the changed object under the parent URI read from ObjectNewParentUri.
        /// </summary>
        private ModifyResultData[] executeMoveObject(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            // A missing new parent URI is passed as null, and the connector decides what that
            // means.
            return modifyConnector.MoveObject(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<String>("ObjectNewParentUri", out var newParentObjectUri) ? newParentObjectUri : null);
        }

        /// <summary>
        /// The group references and the remove and add member lists are passed as read, each as
        /// null when missing. The two member lists are arrays of arrays of account references.
        /// </summary>
        private ModifyResultData[] executeChangeGroupMembers(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            return modifyConnector.ChangeGroupMembers(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<AccountReferenceData[]>("GroupAccountReferences", out var groupAccountReferences) ? groupAccountReferences : null,
                modifyAction.ActionParameters.TryGetValue<AccountReferenceData[][]>("GroupRemoveMemberAccountReferences", out var groupRemoveMemberAccountReferences) ? groupRemoveMemberAccountReferences : null,
                modifyAction.ActionParameters.TryGetValue<AccountReferenceData[][]>("GroupAddMemberAccountReferences", out var groupAddMemberAccountReferences) ? groupAddMemberAccountReferences : null);
        }

        /// <summary>
        /// PropertyChanges is passed as null when missing; the connector gets it without any checks
        /// here.
        /// </summary>
        private ModifyResultData[] executeChangeObjectProperties(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            return modifyConnector.ChangeObjectProperties(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<ModifyObjectPropertyData[]>("PropertyChanges", out var propertyChanges) ? propertyChanges : null);
        }

        /// <summary>
        /// The owner references and the three ACE lists become null when missing. The two owner
        /// flags use found &amp; value, so each is true only when present and true; a missing flag
        /// reads as false.
        /// </summary>
        private ModifyResultData[] executeChangeObjectAcl(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            return modifyConnector.ChangeAcl(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<AccountReferenceData[]>("AclChangeOwner", out var aclChangeOwner) ? aclChangeOwner : null,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclChangeChildrenOwner", out var aclChangeChildrenOwner) & aclChangeChildrenOwner,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclChangeDocumentsOwner", out var aclChangeDocumentsOwner) & aclChangeDocumentsOwner,
                modifyAction.ActionParameters.TryGetValue<AccessControlListEntryData[]>("AclRemoveAces", out var aclRemoveAces) ? aclRemoveAces : null,
                modifyAction.ActionParameters.TryGetValue<AccessControlListEntryData[]>("AclAddAces", out var aclAddAces) ? aclAddAces : null,
                modifyAction.ActionParameters.TryGetValue<AccessControlListEntryData[]>("AclRequiredAces", out var aclRequiredAces) ? aclRequiredAces : null);
        }

        private ModifyResultData[] executeChangeObjectAclInheritance(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            // Each inheritance flag is false when its parameter is missing.
            return modifyConnector.ChangeAclInheritance(base.ServiceManager, resourceConnection, modificationInformation.ModificationId, modifyAction, modifyAction.ChangedObjectUri,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclSetProtectionOnly", out var setProtectionOnly) ? setProtectionOnly : false,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclSetInheritanceFromParent", out var setInheritanceFromParent) ? setInheritanceFromParent : false,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclPushInheritanceToChildren", out var pushInheritanceToChildren) ? pushInheritanceToChildren : false,
                modifyAction.ActionParameters.TryGetValue<Boolean>("AclRemoveProtectedAceEntries", out var removeProtectedAceEntries) ? removeProtectedAceEntries : false);
        }

        /// <summary>
        /// Runs an inline or stored script. Every problem becomes a FailedExecutingModifyScript
        /// result rather than an exception, so the action is always recorded.
        /// </summary>
        private ModifyResultData[] executeExecuteScript(ITechnologyModificationConnector modifyConnector, IDisposable resourceConnection, ModifyActionData modifyAction, ModifyActionVariablesData requiredModifyActionVariables, SystemEntryPointData systemEntryPoint, ModificationInformationData modificationInformation)
        {
            // Collects exactly one result on each path that returns normally: the validation
            // failure, the execution result or the caught exception.
            var modifyResults = new List<ModifyResultData>();

            // Stays null while every check passes. The first check that fails sets it, and each
            // later check tests it first, so no further check runs after that.
            var errorMessage = default(String);

            ScriptData script = null;

            // 0 means no ScriptUser credential was resolved, and the entry point's credential is
            // then used.
            Int32 credentialId = 0;
            // Stays 0 unless ScriptType names a supported type.
            Int32 scriptTypeId = 0;

            // Stays null when ScriptParameters is missing, and is then passed to the script
            // execution as null.
            Dictionary<String, Object> executionEnvironment = null;

            switch (modifyAction.ActionId)
            {
                // Inline code is stored as a temporary script named after the action. It is
                // deleted again in the finally block below, together with its execution result.
                case ModifyActionIds.ExecuteScriptCode:
                    // The script id is built from the action id, so two actions never share a
                    // temporary script, and running the same action again gives the same id.
                    if (modifyAction.ActionParameters.TryGetValue<String>("ScriptCode", out var scriptCode))
                    {
                        script = new ScriptData()
                        {
                            Id = $"modify_{modifyAction.ModifyActionId}",
                            InitialScriptExecutionEnvironment = new Dictionary<String, Object>(),
                            LibraryId = null,
                            Type = 1,
                            ScriptText = scriptCode
                        };

                        // Stored before execution because the execution request refers to the
                        // script only by ScriptId.
                        this.scriptStorage.AddScript(script);
                    }
                    else
                    {
                        errorMessage = "Script code not defined";
                    }
                    break;

                case ModifyActionIds.ExecuteScript:
                    if (modifyAction.ActionParameters.TryGetValue<String>("ScriptId", out var scriptId))
                    {
                        // A script id that is given but not found in storage is reported as not
                        // configured.
                        script = this.scriptStorage.GetScript(scriptId);
                        if (script == null)
                        {
                            errorMessage = "Script with id '" + scriptId + "' is not configured";
                        }
                    }
                    else
                    {
                        errorMessage = "Script id not defined";
                    }
                    break;
                // Reached only for an action id the cases above do not handle; the constructor
                // maps just the two script ids to this method.
                default:
                    errorMessage = "Unsupported modify action";
                    break;
            }
            // Without "ScriptUser" the script runs under the entry point's credential (see line
            // 592).
            if (string.IsNullOrEmpty(errorMessage) && modifyAction.ActionParameters.TryGetValue<String>("ScriptUser", out var scriptUser))
            {
                Int32[] logonTypes = null;
                String user = null;
                String domain = null;
                if (scriptUser.IndexOf('\\') > 0)
                {
                    // With more than one backslash only the first two parts are used: for a\b\c
                    // the domain is a and the user is b.
                    String[] userData = scriptUser.Split(new char[] { '\\' });
                    user = userData[1];
                    domain = userData[0];
                    logonTypes = new Int32[] { 0 };
                }
                else if (scriptUser.IndexOf('@') > 0)
                {
                    // The user comes first here: name@dom gives user name and domain dom, and two
                    // logon types are tried. For a@b@c the user is a and the domain is b.
                    String[] userData = scriptUser.Split(new char[] { '@' });
                    user = userData[0];
                    domain = userData[1];
                    logonTypes = new Int32[] { 0,
                        3 /* LOGON32_LOGON_NETWORK */ };
                }
                // Also fails when one part is empty, for example DOMAIN\ with nothing after the
                // backslash.
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(domain))
                {
                    errorMessage = "User " + scriptUser + " not defined correctly";
                }
                else
                {
                    // Logon types are tried in order until a credential id is found. Zero means
                    // none matched.
                    for (int i = 0; i < logonTypes.Length && credentialId == 0; i++)
                    {
                        // A non-zero id ends the loop, so in the @ form the second logon type is
                        // tried only when the first gives 0.
                        credentialId = this.credentialStorage.GetCredentialId(user, logonTypes[i], domain);
                    }
                    if (credentialId == 0)
                    {
                        errorMessage = "User " + scriptUser + " not configured";
                    }
                }
            }

            // The only script type accepted is "PowerShell", in any case. If the parameter is
            // missing, scriptTypeId stays 0 and no error is raised.
            if (string.IsNullOrEmpty(errorMessage) && modifyAction.ActionParameters.TryGetValue<String>("ScriptType", out var scriptType))
            {
                // The comparison ignores case, so powershell and POWERSHELL are accepted too.
                if (scriptType.Equals("PowerShell", StringComparison.OrdinalIgnoreCase))
                {
                    scriptTypeId = 1;
                }
                if (scriptTypeId == 0)
                {
                    errorMessage = "Script type " + scriptType + " not supported";
                }
            }
            try
            {
                // The stored parameter dictionary gets the current modification and action added
                // under fixed keys. A value of the wrong type is reported as a parameter error.
                if (string.IsNullOrEmpty(errorMessage) && modifyAction.ActionParameters.TryGetValue<Dictionary<String, Object>>("ScriptParameters", out executionEnvironment))
                {
                    // These two keys overwrite any script parameters of the same name.
                    executionEnvironment["CurrentModification"] = modificationInformation;
                    executionEnvironment["CurrentModifyAction"] = modifyAction;
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error '" + ex.Message + "' while getting script parameters";
            }
            // A failed check never starts the script. It yields a finished result with native code
            // -1 and the error text as the message.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                LogError(errorMessage);
                modifyResults.Add(new ModifyResultData()
                {
                    TechnologyId = modifyAction.TechnologyId,
                    ClaimId = modifyAction.ClaimId,
                    ResultCode = ModifyResultCodes.FailedExecutingModifyScript,
                    ModificationId = modificationInformation.ModificationId,
                    IsFinished = true,
                    ModifyActionId = modifyAction.ModifyActionId,
                    NativeErrorCode = -1,
                    NativeErrorMessage = errorMessage,
                    ObjectUri = modifyAction.ChangedObjectUri,
                    SystemEntryPointId = systemEntryPoint.Id
                });
            }
            else
            {
                // The credential is the one found for ScriptUser, or else the entry point's. The
                // host defaults to localhost, and the login type is always Interactive, whatever
                // logon type matched the user. Only positive codes count as failure: exit code 0
                // with native code 0, or exit code -1, gives Success.
                try
                {
                    // execute script
                    var result = this.scriptExecution.ExecuteScript(
                        new ScriptExecutionData
                        {
                            CredentialId = credentialId == 0 ? systemEntryPoint.CredentialId : credentialId,
                            Host = modifyAction.ActionParameters.TryGetValue<String>("ScriptHost", out var host) ? host : "localhost",
                            LoginType = welvanix.core.framework.constants.security.LoginTypes.Interactive,
                            ScriptId = script?.Id,
                            ScriptExecutionEnvironment = executionEnvironment
                        },
                        true);
                    // The execution result of a temporary script is deleted right away, because
                    // the script itself is removed in finally.
                    if (modifyAction.ActionId == ModifyActionIds.ExecuteScriptCode)
                    {
                        // result.Id names the execution result to delete. The temporary script
                        // still exists at this point and is removed in finally.
                        this.scriptStorage.DeleteScriptExecutionResults(script?.Id, new Guid[] { result.Id });
                    }
                    // The script counts as failed if either the exit code or the native error code
                    // is positive.
                    modifyResults.Add(new ModifyResultData()
                    {
                        TechnologyId = modifyAction.TechnologyId,
                        ClaimId = modifyAction.ClaimId,
                        ResultCode = ((result.ExitCode > 0) || (result.NativeErrorCode > 0)) ? ModifyResultCodes.FailedExecutingModifyScript : ModifyResultCodes.Success,
                        ModificationId = modificationInformation.ModificationId,
                        IsFinished = true,
                        ModifyActionId = modifyAction.ModifyActionId,
                        NativeErrorCode = result.NativeErrorCode,
                        NativeErrorMessage = String.Join(Environment.NewLine, result.ErrorOutput ?? Array.Empty<String>()),
                        ObjectUri = modifyAction.ChangedObjectUri,
                        SystemEntryPointId = systemEntryPoint.Id
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions from the execution or from deleting its result end here, with the
                    // exception's HResult as the native code; the result is still marked finished.
                    modifyResults.Add(new ModifyResultData()
                    {
                        TechnologyId = modifyAction.TechnologyId,
                        ClaimId = modifyAction.ClaimId,
                        ResultCode = ModifyResultCodes.FailedExecutingModifyScript,
                        ModificationId = modificationInformation.ModificationId,
                        IsFinished = true,
                        ModifyActionId = modifyAction.ModifyActionId,
                        NativeErrorCode = ex.HResult,
                        NativeErrorMessage = ex.Message,
                        ObjectUri = modifyAction.ChangedObjectUri,
                        SystemEntryPointId = systemEntryPoint.Id
                    });
                }
                finally
                {
                    // This runs whether execution succeeded or threw, so a temporary script is
                    // never left behind once it has been executed.
                    if (modifyAction.ActionId == ModifyActionIds.ExecuteScriptCode)
                    {
                        // script is set on this path, because this branch runs only when
                        // ScriptCode was found and the script was stored.
                        this.scriptStorage.DeleteScript(script?.Id);
                    }
                }
            }

            // Returned to ExecuteTask, which fills empty fields and sorts the result code like any
            // connector result.
            return modifyResults.ToArray();
        }
    }
}
