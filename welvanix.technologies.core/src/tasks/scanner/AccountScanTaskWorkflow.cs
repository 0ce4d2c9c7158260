using welvanix.technologies.core.data.scanner;
using System;
using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.core.framework.interfaces.claim;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks.taskScheduler;
using welvanix.core.framework.interfaces.tasks;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.data.configuration;
using welvanix.core.framework.data.security;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.constants;
using welvanix.core.framework.services.logging;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.constants.security;

namespace welvanix.technologies.core.tasks.scanner
{
    /// <summary>
    /// Creates child tasks to process the account references of a scan, up to a given chunk size.
    /// </summary>
    public sealed class AccountScanTaskWorkflow : TaskWorkflowBase<AccountScanTaskParameter, AccountScanTaskResult>
    {
        /// <summary>
        /// Size limit for the first chunk built here and for every later dequeue in GetNextTasks,
        /// so no child task carries more than 500 account references.
        /// </summary>
        private const int ChunkSize = 500;

        private IAccountStorage accountStorage;
        private IClaimCache claimCache;
        private ITaskPipelineStorage pipelineStorage;
        private IResourceStorage scanStorage;
        private IWellKnownAccountDetector wellKnownAccountDetector;

        #region TaskWorkflowBase implementations

        /// <summary>
        /// Runs on the root task only: it groups the scan's account references by claim site and
        /// entry point, hands one first chunk per claim site to a child task and queues the rest
        /// for GetNextTasks to pick up.
        /// </summary>
        protected override TaskConfigurationData[] GetChildrenTasks(
            welvanix.core.framework.services.ServiceManager serviceManager,
            TaskConfigurationData taskConfiguration, AccountScanTaskParameter configurationParameter,
            TaskResultData taskResult, AccountScanTaskResult resultValue)
        {
            //  NOTE: Wait for the resource scan children to finish, before actually evaluating accounts...
            if (taskResult.TaskState != TaskStates.Succeeded) return Array.Empty<TaskConfigurationData>();

            //  NOTE: We must not generate chunk tasks again, if we get called a second time with "taskResult.TaskState" being set to Finished...
            if (configurationParameter.AccountReferences != null) return Array.Empty<TaskConfigurationData>();

            // The services are resolved on first use, because the workflow has no injected fields.
            initializeMembers(serviceManager);
            pipelineStorage.SetExecutingTaskStatusMessage(configurationParameter.PipelineId, configurationParameter.PipelineTaskId,
                6900.ToLanguageString());
            // Clears the scan's account reference queue before anything is enqueued below, so only
            // this run's references can be dequeued afterwards.
            accountStorage.ClearScanAccountReferences(configurationParameter.ScanId);

            List<TaskConfigurationData> subTasks = new List<TaskConfigurationData>();
            // This value is passed to every child as ScanTime; GetNextTasks copies it forward, so
            // the whole chain uses the same age.
            var compareAge = configurationParameter.ScanTime;

            //  NOTE: We may not have a valid time if the parameter has been manually constructed (e.g. by a unit-test)...
            if (compareAge == DateTime.MinValue)
            {
                var scanInformation = scanStorage.GetScanInformation(configurationParameter.ScanId);
                if (scanInformation == null) return Array.Empty<TaskConfigurationData>();

                compareAge = scanInformation.StartTime;
            }

            //  NOTE: We iterate through all unique entry points of root resources of this scan,
            //        because these indeed may use different authentication methods (credentials),
            //        which in turn may have access to different account references...
            var resources = scanStorage.ReadRootResources(configurationParameter.ScanId);
            // Keyed by entry point id; Microsoft 365 and Azure entry points are filtered out, so
            // their references end up in the "No system entry point" branch below and are logged
            // and skipped.
            var entryPoints = serviceManager.GetFeature<ISystemStorage>().GetSystemEntryPoints(
                resources.Select(ro => ro.SystemEntryPointId).Distinct().ToArray()).Where(SystemIsNotM365)
                .ToDictionary(sep => sep.Id, sep => sep);
            bool SystemIsNotM365(SystemEntryPointData entryPoint)
                => entryPoint.TechnologyId != (int)TechnologyIds.Teams && entryPoint.TechnologyId != (int)TechnologyIds.EntraId;

            //  NOTE: Here we build up hash sets of account references in order to deduplicate redundands per claim cluster...
            var accountReferenceGraph = new Dictionary<int, Dictionary<int, HashSet<AccountReferenceData>>>();
            // Duplicate detection within one entry point set depends on this comparer, not on
            // reference equality of AccountReferenceData.
            var accountReferenceComparer = new AccountReferenceEqualityComparer();

            var resourceScanAccountReferences
                = scanStorage.QueryResourceScanAccountReferences(configurationParameter.ScanId);
            int accountReferenceCount = 0;
            pipelineStorage.SetExecutingTaskStatusMessage(configurationParameter.PipelineId, configurationParameter.PipelineTaskId,
                6901.ToLanguageString());
            // Because && binds tighter than ||, a reference is kept when it is not a global
            // well-known account, or when its id matches neither the built-in nor the domain
            // administrators pattern.
            foreach (var entryPointAccountReferences in resourceScanAccountReferences)
                foreach (var scanAccountReference in entryPointAccountReferences.Value)
                    if (!wellKnownAccountDetector.IsGlobalWellKnownAccount(scanAccountReference) ||
                        !scanAccountReference.Id.Equals(WellKnownAccountReferences.WellKnownSids[56 /* S-1-5-32-544 */].Pattern)
                        && !scanAccountReference.Id.Equals(WellKnownAccountReferences.WellKnownSids[39 /* domain admins */].Pattern))
                    {
                        // A claim id of 0 means the reference has no resolved claim.
                        var claimId = scanAccountReference.ClaimId;
                        //  NOTE: For special accounts (like ADMINISTRATOR) as well as unknown group accounts (like RA group) we must try to resolve a claim id, if not available...

                        if (claimId == 0 && (scanAccountReference.Type != AccountReferenceTypes.SidType || scanAccountReference.Id.Length > 20))
                        {
                            // Resolution is only tried for non-user entries or ids longer than 20
                            // characters; if no claim account reference comes back, claimId stays
                            // 0.
                            var claimAccountReference = scanAccountReference.ToClaimAccountReference(serviceManager);
                            if (claimAccountReference != null) claimId = claimCache.AddOrUpdateClaim(claimAccountReference, configurationParameter.SiteId);
                        }

                        //  NOTE: We don't care about dependencies between any two claim clusters (because a cluster is just another chunk like treatment)...
                        var claimClusterId = 0;
                        // Cluster 0 collects references with no claim, and also those whose claim
                        // is not in the cache.
                        if (claimId != 0) claimClusterId = claimCache.GetClaim(claimId)?.SiteId ?? claimClusterId;

                        // The graph is cluster id, then entry point id, then the set of references
                        // found through that entry point.
                        if (!accountReferenceGraph.TryGetValue(claimClusterId, out Dictionary<int, HashSet<AccountReferenceData>> claimClusterGraph))
                        {
                            claimClusterGraph = new Dictionary<int, HashSet<AccountReferenceData>>();
                            accountReferenceGraph.Add(claimClusterId, claimClusterGraph);
                        }
                        // The first entry point to report a reference within a cluster keeps it;
                        // later entry points in the same cluster skip it, so it is scanned with
                        // one credential only.
                        if (claimClusterGraph.Any(kvp => kvp.Key != entryPointAccountReferences.Key && kvp.Value.Contains(scanAccountReference)))
                            continue;  //  Skip accounts which can be found with another logon credential of a different entrypoint...

                        if (!claimClusterGraph.TryGetValue(entryPointAccountReferences.Key, out HashSet<AccountReferenceData>
                            entryPointAccountReferencesSet))
                        {
                            entryPointAccountReferencesSet = new HashSet<AccountReferenceData>(accountReferenceComparer);
                            claimClusterGraph.Add(entryPointAccountReferences.Key, entryPointAccountReferencesSet);
                        }

                        entryPointAccountReferencesSet.Add(scanAccountReference);
                        accountReferenceCount ++;
                    }


            // A fresh name per run, so concurrent scans in the same pipeline do not share a
            // progress counter.
            var varName = "var_accountScan_" + Guid.NewGuid().ToString().Replace("-", string.Empty);

            //  NOTE: Here we break down the (potentially large) scan result into chunks of a max size and add respective child tasks...
            foreach (var claimCluster in accountReferenceGraph)
            {
                // Only one task per claim cluster is created here. Every other reference goes to
                // the queue, from which the chained GetNextTasks calls for that site pull it.
                var isFirstChunk = true;  //  NOTE: We use this hack, because we're only allowed to extract from the resource result once...
                foreach (var accountReferenceList in claimCluster.Value)
                {
                    var remainingAccountReferences = accountReferenceList.Value.ToArray();

                    // When this lookup fails, isFirstChunk stays true, so the next entry point of
                    // the cluster receives the child task instead.
                    if (!entryPoints.TryGetValue(accountReferenceList.Key, out SystemEntryPointData entryPoint))
                    {
                        serviceManager.GetFeature<ILogger>().Error(this.GetType().Name, $"No system entry point found for id = {accountReferenceList.Key}. Skipping {remainingAccountReferences.Length} account references!");
                        continue;
                    }
                    var credentialId = entryPoint.CredentialId;

                    if (isFirstChunk)
                    {
                        // Example: 1200 references give a first chunk of 500, and the remaining
                        // 700 are enqueued below.
                        var firstChunk = new AccountReferenceData[Math.Min(ChunkSize, remainingAccountReferences.Length)];
                        Array.Copy(remainingAccountReferences, 0, firstChunk, 0, firstChunk.Length);

                        // All first-chunk tasks carry the same accountReferenceCount total, which
                        // is the count for the whole scan, not for their own cluster.
                        subTasks.Add(new TaskConfigurationData
                        {
                            ContextId = taskConfiguration.ContextId,
                            ScheduledTime = taskConfiguration.ScheduledTime,
                            Priority = taskConfiguration.Priority,
                            SiteId = claimCluster.Key,  //  NOTE: Different claim clusters are independent and thus can be processed in parallel
                            TaskTypeId = taskConfiguration.TaskTypeId,
                            Parameter = new AccountScanTaskParameter
                            {
                                PipelineId = configurationParameter.PipelineId,
                                PipelineTaskId = configurationParameter.PipelineTaskId,
                                ScanTime = compareAge,
                                ProgressVariableName = varName,
                                AccountReferenceCount = accountReferenceCount,
                                CredentialId = credentialId,
                                AccountReferences = firstChunk,
                                SiteId = claimCluster.Key,
                                ScanId = configurationParameter.ScanId
                            }
                        });

                        remainingAccountReferences = remainingAccountReferences.Skip(ChunkSize).ToArray();
                        isFirstChunk = false;
                    }

                    // This also runs for entry points that got no child task, so their references
                    // wait in the queue for the cluster's single task chain; the array may be
                    // empty.
                    accountStorage.EnqueueScanAccountReferences(configurationParameter.ScanId, claimCluster.Key,
                        credentialId, remainingAccountReferences);
                }
            }

            //  NOTE: We could optimize this a bit by merging it with the creation of the other pipeline variables...
            serviceManager.GetFeature<ITaskPipelineStorage>().CalculatePipelineVariable(configurationParameter.PipelineId, varName,
                $"new('AccountReferenceCount', {accountReferenceCount}," +
                $"             'ProcessedAccountReferenceCount', 0)");

            return subTasks.ToArray();
        }

        /// <summary>
        /// Repeater step: each finished chunk task dequeues up to ChunkSize more references for its
        /// site and schedules one successor, until the queue is empty.
        /// </summary>
        protected override TaskConfigurationData[] GetNextTasks(welvanix.core.framework.services.ServiceManager serviceManager,
            TaskConfigurationData taskConfiguration, AccountScanTaskParameter configurationParameter,
            TaskResultData taskResult, AccountScanTaskResult resultValue)
        {
            //  NOTE: As long as we are working on the root task, skip the repeater functionality...
            if (configurationParameter.AccountReferences == null) return Array.Empty<TaskConfigurationData>();

            initializeMembers(serviceManager);

            var scanAccountReferences = accountStorage.DequeueScanAccountReferences(configurationParameter.ScanId,
                configurationParameter.SiteId, ChunkSize);

            // The chain ends when the dequeue returns no credential or no references.
            if (scanAccountReferences.CredentialId <= 0 || scanAccountReferences.AccountReferences.Length == 0)
                return Array.Empty<TaskConfigurationData>();

            return new[] {
                new TaskConfigurationData
                {
                    // ParentTaskId is copied, so successors stay under the same parent as the
                    // first chunk task.
                    ContextId = taskConfiguration.ContextId,
                    ParentTaskId = taskConfiguration.ParentTaskId,
                    Priority = taskConfiguration.Priority,
                    SiteId = configurationParameter.SiteId,
                    ScheduledTime = taskConfiguration.ScheduledTime,
                    TaskTypeId = taskConfiguration.TaskTypeId,
                    Parameter = new AccountScanTaskParameter
                    {
                        PipelineId = configurationParameter.PipelineId,
                        PipelineTaskId = configurationParameter.PipelineTaskId,
                        ScanTime = configurationParameter.ScanTime,
                        ProgressVariableName = configurationParameter.ProgressVariableName,
                        AccountReferenceCount = configurationParameter.AccountReferenceCount,
                        CredentialId = scanAccountReferences.CredentialId,
                        AccountReferences = scanAccountReferences.AccountReferences,
                        SiteId = configurationParameter.SiteId,
                        ScanId = configurationParameter.ScanId
                    }
                }
            };
        }

        #endregion

        #region Members

        /// <summary>
        /// Each field is assigned only while it is still null, so repeated calls keep the services
        /// from the first call.
        /// </summary>
        private void initializeMembers(welvanix.core.framework.services.ServiceManager serviceManager)
        {
            wellKnownAccountDetector ??= serviceManager.GetFeature<IWellKnownAccountDetector>();
            pipelineStorage ??= serviceManager.GetFeature<ITaskPipelineStorage>();
            claimCache ??= serviceManager.GetFeature<IClaimCache>();
            scanStorage ??= serviceManager.GetFeature<IResourceStorage>();
            accountStorage ??= serviceManager.GetFeature<IAccountStorage>();
        }

        #endregion
    }
}
