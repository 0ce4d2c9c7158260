/*
 * Runs a directory search for a scan entry point and turns each object it finds into a root folder
 * resource for the scan. It first opens a resource connection through the entry point's technology
 * connector, then pages through the search results and queues the resources in batches, posting
 * progress status messages along the way. Any failure sets the pipeline's result execution state
 * to 400, writes a status message, fails the task and asks for it to be removed.
 */
using System;
using System.DirectoryServices;
using welvanix.technologies.core.interfaces.scan;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.attributes;
using welvanix.technologies.core.interfaces.connector;
using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.scanner;
using welvanix.core.framework.data.tasks;
using System.Threading;
using welvanix.core.framework.interfaces.tasks;
using System.Diagnostics;
using welvanix.technologies.core.constants;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed class QueryScanTaskExecutorService : TaskExecutorService<QueryScanTaskParameter, QueryScanTaskResult>
    {
        /// <summary>
        /// Loaded at the Load run level, while the other services below are injected at Startup. It
        /// supplies an override for the entry point's SkipUriRegexPattern, and the value from the
        /// parameter is the fallback.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        [InjectedService(RunLevel.Startup)]
        private ICredentialStorage credentialStorage;

        [InjectedService(RunLevel.Startup)]
        private IResourceScanStorage resourceScanStorage;

        [InjectedService(RunLevel.Startup)]
        private ITaskPipelineStorage taskPipelineStorage;

        /// <summary>
        /// Results are buffered up to this count before each call to
        /// EnqueueUnprocessedScanResources.
        /// </summary>
        private const int BatchSize = 200;

        /// <summary>
        /// Divided by 500 in ExecuteTask, this gives the 2-second gap between progress messages.
        /// </summary>
        private const int ResultNotificationThreshold = 1000;

        public override string TaskTypeId
            => "welvanix.scanner.query";

        /// <summary>
        /// A rerun that already has a previous value fails at once and does no new search, so the
        /// same results are never queued twice.
        /// </summary>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, QueryScanTaskParameter parameter, QueryScanTaskResult previousValue,
            TaskResultData result, QueryScanTaskResult resultValue, ManualResetEvent cancelContextEvent,
            ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            //  NOTE: We make sure we don't fetch results another time...
            if (previousValue != null)
            {
                result.TaskState = TaskStates.Failed;
                return;
            }

            //  NOTE: SkipUriRegexPattern provation...
            parameter.EntryPoint.ScanConfiguration.SkipUriRegexPattern = applicationConfiguration.GetValue("entryPoint.scanConfiguration.skipUriRegexPattern", parameter.EntryPoint.ScanConfiguration.SkipUriRegexPattern);

            // The connector is chosen by the entry point's TechnologyId. Its ResourceConnector
            // opens the connection, and its ConfigurationConnector builds each root URI.
            var techConnector = technologyConnectorRegistry.GetTechnologyConnector(parameter.EntryPoint.TechnologyId);

            // This outer catch handles failures from opening or disposing the connection, and its
            // message names the credential. Errors raised inside the search are handled by the
            // inner catch instead.
            try
            {
                // A null connection is replaced by an EmptyDisposable so that the using block
                // still has something to dispose.
                using (techConnector.ResourceConnector.OpenResourceConnection(ServiceManager, ResourceConnectionScope.ClaimAccountReferences, parameter.EntryPoint.Uri, parameter.EntryPoint.CredentialId)
                    ?? new welvanix.core.framework.stuff.EmptyDisposable())
                {
                    try
                    {
                        // SearchRootPath is a fully qualified domain name, which is converted into
                        // an LDAP path for the search root.
                        using (DirectoryEntry entry = new DirectoryEntry(parameter.SearchRootPath.GetLdapPathFromFullQualifiedDomainName()))
                        using (DirectorySearcher searcher = new DirectorySearcher(entry))
                        {
                            // A non-zero PageSize makes DirectorySearcher run a paged search, so
                            // results are not limited by the server's size limit.
                            searcher.PageSize = 500;
                            searcher.Filter = parameter.SearchFilter;
                            // Only these three attributes are loaded, and the resource name is
                            // taken from them below.
                            searcher.PropertiesToLoad.AddRange(new string[] { "cn", "dNSHostName", "name" });

                            // The result collection holds unmanaged resources, and disposing it
                            // releases them.
                            using (var collection = searcher.FindAll())
                            {
                                var stopWatch = Stopwatch.StartNew();
                                var totalResultCount = 0;
                                var resourceBuffer = new List<ScanResourceData>(BatchSize);
                                foreach (SearchResult obj in collection)
                                {
                                    // The name is taken from dNSHostName if present, otherwise cn,
                                    // otherwise name, using the first value each time. It is null
                                    // if the object has none of the three.
                                    var resourcePath = obj.Properties.Contains("dNSHostName") ? obj.Properties["dNSHostName"][0].ToString() :
                                        obj.Properties.Contains("cn") ? obj.Properties["cn"][0].ToString() :
                                        obj.Properties.Contains("name") ? obj.Properties["name"][0].ToString() : null;

                                    if (!String.IsNullOrEmpty(resourcePath))
                                    {
                                        // Every accepted object becomes a top-level folder with
                                        // ParentResourceId 0 and Depth 0, placed in the entry
                                        // point's site.
                                        resourceBuffer.Add(new ScanResourceData
                                        {
                                            Uri = techConnector.ConfigurationConnector.GetRootUri(resourcePath),
                                            ParentResourceId = 0,
                                            Depth = 0,
                                            IsFolder = true,
                                            SiteId = parameter.EntryPoint.SiteId
                                        });
                                        totalResultCount++;

                                        // For example, 450 results give two flushes of 200 inside
                                        // the loop and a final flush of 50 after it.
                                        if (resourceBuffer.Count >= BatchSize)
                                        {
                                            resourceScanStorage.EnqueueUnprocessedScanResources(parameter.ScanId, parameter.EntryPoint.Id, resourceBuffer.ToArray());
                                            resourceBuffer.Clear();
                                        }
                                    }
                                    else LogWarning("The query result object does not contain any valid name property: " + obj.Path);

                                    // 1000 / 500 gives 2, and the stopwatch restarts after each
                                    // message.
                                    if (stopWatch.Elapsed.Seconds >= (int)(ResultNotificationThreshold / 500)) //  At most one message every two seconds
                                    {
                                        taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId,
                                            159.ToLanguageString(totalResultCount));
                                        stopWatch.Restart();
                                    }
                                }

                                //  NOTE: Don't forget the last pending buffer...
                                if (resourceBuffer.Count > 0)
                                    resourceScanStorage.EnqueueUnprocessedScanResources(parameter.ScanId, parameter.EntryPoint.Id, resourceBuffer.ToArray());

                                // This final message reports the full count even when the search
                                // took less than the threshold.
                                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId,
                                    159.ToLanguageString(totalResultCount));
                            }
                        }
                        // The task is marked Succeeded only after every result has been enumerated
                        // and queued.
                        result.TaskState = TaskStates.Succeeded;
                    }
                    catch (Exception ex)
                    {
                        // Search errors put the exception message into the status text.
                        taskPipelineStorage.SetResultExecutionState(parameter.PipelineId, 400);
                        taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId,
                            136.ToLanguageString(ex.Message));
                        result.TaskState = TaskStates.Failed;
                        result.RemoveThisTasks = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The credential is read only to build the message text. If it is not found,
                // message 135 is used without any account details.
                var credential = credentialStorage.GetCredential(parameter.EntryPoint.CredentialId);
                taskPipelineStorage.SetResultExecutionState(parameter.PipelineId, 400);
                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId,
                    credential == null ? 135.ToLanguageString()
                        : 134.ToLanguageString(credential.AccountReferenceId + " (" + credential.AccountReferenceClaim + ")", ex.Message));
                result.TaskState = TaskStates.Failed;
                result.RemoveThisTasks = true;
            }
        }
    }
}
