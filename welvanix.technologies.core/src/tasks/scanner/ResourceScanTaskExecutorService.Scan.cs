/*
 * Runs one time-limited slice of a resource scan and scans single resources with their properties.
 * ExecuteTask opens a resource connection, takes a batch of unprocessed resources from storage and
 * starts the worker threads. It then waits for the workers to finish or for a timeout or stop
 * event, writes the buffered results and reports the status. scanResource is the per-resource
 * step: it applies the skip pattern and the depth limit, fills properties through
 * scanResourceProperties, and puts any children back into storage for later dequeueing. The
 * context object carries the connection, the buffers and the events that are shared by the
 * workers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using welvanix.core.framework.constants.tasks;
using welvanix.core.framework.data;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.services.localization;

namespace welvanix.technologies.core.tasks.scanner
{
    public sealed partial class ResourceScanTaskExecutorService
    {
        private sealed partial class ResourceScanContext
        {
            /// <summary>
            /// Used as a concurrent set, with key and value both set to the site id; only the keys
            /// are reported in the task result.
            /// </summary>
            public readonly ConcurrentDictionary<int, int> additionalSiteIds = new ConcurrentDictionary<int, int>();
        }

        /// <summary>
        /// Scans the unprocessed resources of the entry point's site that storage hands out, for at
        /// most MaxTaskExecutionSeconds. Found children go back to storage; what is left there is
        /// scanned by the follow-up tasks of the workflow.
        /// </summary>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ResourceScanTaskParameter parameter, ResourceScanTaskResult previousValue, TaskResultData result, ResourceScanTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            var technologyConnector = technologyConnectorRegistry.GetTechnologyConnector(parameter.EntryPoint.TechnologyId);
            // The connector may adjust the parameter; a null return keeps the original.
            parameter = technologyConnector.ConfigurationConnector.ConfigureResourceScanParameter(ServiceManager, parameter) ?? parameter;

            // The using declaration disposes the context when the method returns, including after
            // the catch block.
            using var context = new ResourceScanContext(ServiceManager, technologyConnector, taskConfiguration.Id, parameter, cancelContextEvent, notLongerAliveTaskEvent, terminateTaskEngineEvent);
            try
            {
                // The connection is stored on the context so that the worker threads share it; it
                // is closed when this block ends, before the status message is written.
                using (context.resourceConnection = technologyConnector.ResourceConnector.OpenResourceConnection(ServiceManager, ResourceConnectionScope.Resources, parameter.EntryPoint.Uri, parameter.EntryPoint.CredentialId))
                {
                    // The dequeue interval is the larger of the configured minimum and the task's
                    // time budget. A null result becomes an empty batch, so the workers start with
                    // nothing queued.
                    var scanResources = resourceScanStorage.DequeueUnprocessedScanResources(parameter.ScanId, parameter.EntryPoint.SiteId, parameter.EntryPoint.Id, context.dequeueInitialResourcesCount, Math.Max(MaxDequeuedIntervalSeconds, parameter.MaxTaskExecutionSeconds)) ?? new ScanResourceData[0];
                    // Keyed by Uri, so the skip path in scanResource can find and finish a
                    // dequeued entry by its Uri.
                    context.dequeuedUnprocessedScanResources.AddValues(scanResources, scanResource => scanResource.Uri);
                    foreach (var scanResource in scanResources)
                    {
                        enqueueScanResource(context, parameter, scanResource);
                    }

                    // Workers are started only after the initial batch is queued.
                    startScanThreads(context, parameter);

                    // On timeout or any stop event the workers are told to stop after their current
                    // resource; the rest stays in storage for the follow-up tasks.
                    if (WaitHandle.WaitAny(new WaitHandle[] { context.scanFinished, cancelContextEvent, notLongerAliveTaskEvent, terminateTaskEngineEvent }, TimeSpan.FromSeconds(Math.Max(1, parameter.MaxTaskExecutionSeconds))) != 0)
                    {
                        // WaitAny returns 0 only when scanFinished is signalled; a timeout or any
                        // stop event returns another value. In that case the workers are asked to
                        // stop, and this thread blocks until they report finished so that no
                        // worker still writes to the buffers.
                        context.stopScan.Set();
                        context.scanFinished.WaitOne();
                    }

                    // The lock excludes concurrent access to the buffered resources while the
                    // remainder is written; clearing afterwards keeps the entries from being
                    // written a second time.
                    lock (context.dataAccess)
                    {
                        writeResources(context.writerId, parameter, context);
                        context.resources.Clear();
                    }
                    finishUnprocessedScanResource(context, new long[0], 0);
                    // Runs after the final write, so the collections of this writer id are closed
                    // only once all of its data is stored.
                    resourceScanStorage.FinishWriterResourceCollections(parameter.ScanId, context.writerId);
                }

                // Reports the counts of this task and of the whole scan plus the last scanned Uri;
                // a MaxTaskExecutionSeconds of 0 or less was already raised to a 1-second wait
                // above.
                taskPipelineStorage.SetExecutingTaskStatusMessage(parameter.PipelineId, parameter.PipelineTaskId, TechnologyLanguageStringResourceService.TechnologyAllStatusScannerExecution.ToLanguageString(context.taskScannedResourceCount, context.totalScannedResourceCount, context.lastScannedUri));
                resultValue.AdditionalSiteIds = context.additionalSiteIds.Keys.ToArray();
                result.TaskState = TaskStates.Succeeded;
            }
            catch (Exception ex)
            {
                // Any exception, from opening the connection through to the final write, lands
                // here; the task is marked Failed and the message is added to the result errors.
                LogError($"Resource scan of {parameter.EntryPoint.Uri} failed: {ex}");
                result.Errors = result.Errors.Add(TechnologyLanguageStringResourceService.TechnologyAllScannerErrorReadingObject.ToLanguageString(ex.Message));
                result.TaskState = TaskStates.Failed;
            }
        }

        /// <summary>
        /// Scans one resource: its properties and ACL, then its children, which are queued in
        /// storage unless the scan depth is reached. Skip-listed resources are only noted.
        /// </summary>
        private void scanResource(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter, ScanResourceData scanResource)
        {
            var resourceConnector = resourceScanContext.technologyConnector.ResourceConnector;
            var scanConfiguration = parameter.EntryPoint.ScanConfiguration;
            // A ClaimId of 0 counts as unset and is resolved before the resource record is built.
            if (scanResource.ClaimId == 0)
            {
                scanResource.ClaimId = getResourceClaimId(resourceScanContext, parameter, scanResource);
            }

            var resource = new ResourceData
            {
                TechnologyId = parameter.EntryPoint.TechnologyId,
                SystemEntryPointId = parameter.EntryPoint.Id,
                ClaimId = scanResource.ClaimId,
                ScanId = parameter.ScanId,
                ResourceId = getNextResourceId(scanResource.ResourceId, parameter),
                ParentResourceId = scanResource.ParentResourceId,
                Uri = scanResource.Uri,
                Depth = scanResource.Depth,
                SkippedParentNames = scanResource.SkippedParentNames,
            };

            // Each pattern is compiled once into regexCache and matched case-insensitively against
            // the full Uri.
            if (!string.IsNullOrEmpty(scanConfiguration.SkipUriRegexPattern) &&
                regexCache.GetOrAdd(scanConfiguration.SkipUriRegexPattern, pattern => new Regex(pattern, RegexOptions.IgnoreCase)).IsMatch(scanResource.Uri))
            {
                // With the warning enabled, the skipped resource is stored with a read time and
                // the warning but without properties or children.
                if (scanConfiguration.AddSkipListWarning)
                {
                    resource.ReadTime = resourceScanContext.currentTime.GetCurrentUtcTime();
                    resource.Warnings = addMessage(resource.Warnings, resource, TechnologyLanguageStringResourceService.TechnologyAllScannerIgnoreObjectBlacklist, null);
                    addSingleResourceScanResult(resource, resourceScanContext, parameter);
                }
                else if (resourceScanContext.dequeuedUnprocessedScanResources.TryRemove(scanResource.Uri, out var skipped))
                {
                    finishUnprocessedScanResource(resourceScanContext, new[] { skipped.Id }, MaxDequeuedResourceDeleteCount);
                }
                // Returning here means the children of a skipped folder are never listed, so the
                // whole subtree is left out.
                return;
            }

            try
            {
                // An exception here or in the child listing's setup leaves scanResource after the
                // finally block, so no result is added for this resource.
                resourceConnector.InitializeScanResource(ServiceManager, resourceScanContext.resourceConnection, scanResource);
                resource = scanResourceProperties(resourceScanContext, parameter, scanResource, resource);

                // With a MaxDifferencesDepth of 3, a folder at depth 3 is stored without its
                // children being listed, while one at depth 2 is expanded. The HasChildren flags
                // stay at their defaults in the first case.
                if (scanResource.IsFolder && scanResource.Depth >= scanConfiguration.MaxDifferencesDepth)
                {
                    if (scanConfiguration.AddMaxScanDepthWarning)
                    {
                        resource.Warnings = addMessage(resource.Warnings, resource, TechnologyLanguageStringResourceService.TechnologyAllScannerIgnoreObjectScanDepth, null);
                    }
                }
                else if (scanResource.IsFolder)
                {
                    try
                    {
                        // A null child list is treated as empty, which sets HasChildren to false.
                        var children = resourceConnector.GetChildrenObjects(ServiceManager, resourceScanContext.resourceConnection, parameter, scanResource) ?? new ScanResourceData[0];
                        foreach (var child in children)
                        {
                            child.ParentUri = scanResource.Uri;
                            child.ParentResourceId = resource.ResourceId;
                            // Children inherit the parent's claim id and the entry point's site id
                            // only where theirs is 0.
                            child.ClaimId = child.ClaimId == 0 ? resource.ClaimId : child.ClaimId;
                            child.SiteId = child.SiteId == 0 ? parameter.EntryPoint.SiteId : child.SiteId;
                            // Children on another site are recorded so that the result can name
                            // the additional sites.
                            if (child.SiteId != parameter.EntryPoint.SiteId)
                            {
                                resourceScanContext.additionalSiteIds[child.SiteId] = child.SiteId;
                            }
                            (child.NativeObject as IDisposable)?.Dispose();
                            child.NativeObject = null;
                        }

                        resource.HasChildren = children.Length > 0;
                        resource.HasContainerChildren = children.Any(child => child.IsFolder);
                        resource.HasDocumentChildren = children.Any(child => !child.IsFolder);
                        if (children.Length > 0)
                        {
                            // Children dequeued by this task find their parent here instead of
                            // scanning it again.
                            resourceScanContext.parentResources[resource.Uri] = resource;
                            // Storage queues the children for this task's workers or for follow-up
                            // tasks.
                            resourceScanStorage.EnqueueUnprocessedScanResources(parameter.ScanId, parameter.EntryPoint.Id, children);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed child listing is recorded on the parent, and the parent is
                        // still stored below.
                        resource.Errors = addMessage(resource.Errors, resource, TechnologyLanguageStringResourceService.TechnologyAllScannerErrorReadingChildren, ex);
                    }
                }
            }
            finally
            {
                (scanResource.NativeObject as IDisposable)?.Dispose();
                scanResource.NativeObject = null;
            }

            addSingleResourceScanResult(resource, resourceScanContext, parameter);
        }

        /// <summary>
        /// Fills the resource from the connector: properties, ACL (with claim ids of its account
        /// references), object type, ACL flags against the parent and scan warnings. A failure is
        /// recorded on the resource as an error.
        /// </summary>
        private ResourceData scanResourceProperties(ResourceScanContext resourceScanContext, ResourceScanTaskParameter parameter, ScanResourceData scanResource, ResourceData resource)
        {
            var resourceConnector = resourceScanContext.technologyConnector.ResourceConnector;
            try
            {
                // FillResource takes the resource by ref and may replace the instance, so later
                // steps work on what it returns.
                resourceConnector.FillResource(ServiceManager, resourceScanContext.resourceConnection, parameter, scanResource, ref resource);
                resource.ObjectType = resourceConnector.GetObjectType(ServiceManager, resourceScanContext.resourceConnection, parameter, scanResource, resource);
                if (resource.Acl != null)
                {
                    // Only non-null ACLs get claim ids for their account references.
                    setAclAccountReferenceClaimIds(resourceScanContext, scanResource, resource.Acl);
                }
                // Analyzers may return a different instance, which is kept.
                resource = processResourceAnalyzers(resourceScanContext, parameter, scanResource, resource);

                // A null warning list from the connector is treated as empty; each warning is
                // tagged with the resource's technology id.
                foreach (var warning in resourceConnector.GetObjectScanWarnings(ServiceManager, resourceScanContext.resourceConnection, parameter, scanResource, parameter.EntryPoint.ScanConfiguration.MaxDifferencesDepth) ?? new welvanix.core.framework.data.localization.LanguageStringData[0])
                {
                    resource.Warnings = (resource.Warnings ?? new MessageData[0]).Add(new MessageData { Message = warning, TechnologyId = resource.TechnologyId });
                }
            }
            catch (Exception ex)
            {
                // The connector gets the first chance at the error; only when it returns false is
                // a generic read error added.
                if (!resourceConnector.HandleScanError(ServiceManager, resourceScanContext.resourceConnection, resource, ex))
                {
                    resource.Errors = addMessage(resource.Errors, resource, TechnologyLanguageStringResourceService.TechnologyAllScannerErrorReadingObject, ex);
                }
            }

            // Runs on success and failure alike, so every stored resource has a name (the Uri when
            // none was read) and a read time.
            resource.Name ??= scanResource.Uri;
            resource.ReadTime = resourceScanContext.currentTime.GetCurrentUtcTime();
            return resource;
        }

        /// <summary>
        /// A null list starts empty. With an exception, the message is formatted with the exception
        /// text and that text is also kept as NativeMessage; without one, the plain string is used.
        /// Callers assign the result back.
        /// </summary>
        private static MessageData[] addMessage(MessageData[] messages, ResourceData resource, int languageStringId, Exception exception)
            => (messages ?? new MessageData[0]).Add(new MessageData
            {
                Message = exception == null ? languageStringId.ToLanguageString() : languageStringId.ToLanguageString(exception.Message),
                NativeMessage = exception?.Message,
                TechnologyId = resource.TechnologyId,
            });
    }
}
