/*
 * For system scan tasks asking for a rescan of modified resources only, replaces the task's
 * relative entry points with entry points rooted at resources changed since the original scan. It
 * loads that scan's entry points and its modified resource references, and matches each change to
 * a covering entry point of the same technology. Changes are grouped by that match, and each
 * matched resource is read back from the original scan to build a new entry point with its depth.
 * The connector registry supplies the URI operations for each technology.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.core.interfaces.scan;
using System.Collections.Generic;
using System.Linq;

namespace welvanix.technologies.core.services.scan
{
    /// <summary>
    /// This class defines a service that restricts a system rescan to the resources modified since the original scan.
    /// </summary>
    /// <seealso cref="Service"/>
    public sealed class ScanUpdateTaskEventHandlerService : TaskEventHandlerBaseService<SystemScanTaskParameter>
    {
        #region Dependencies
        /// <summary>
        /// Gets or sets the technology connector registry.
        /// </summary>
        /// <value>
        /// The technology connector registry.
        /// </value>
        [InjectedService(RunLevel.Startup)]
        private ITechnologyConnectorRegistry technologyConnectorRegistry;

        /// <summary>
        /// Gets or sets the system storage.
        /// </summary>
        /// <value>
        /// The system storage.
        /// </value>
        [InjectedService(RunLevel.Startup)]
        private ISystemStorage systemStorage;

        /// <summary>
        /// Gets or sets the resource scan storage.
        /// </summary>
        /// <value>
        /// The resource scan storage.
        /// </value>
        [InjectedService(RunLevel.Startup)]
        private IResourceScanStorage resourceScanStorage;

        /// <summary>
        /// Gets or sets the resource storage.
        /// </summary>
        /// <value>
        /// The resource storage.
        /// </value>
        [InjectedService(RunLevel.Startup)]
        private IResourceStorage resourceStorage;
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override string TaskTypeId => "welvanix.scanner.system";
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void OnTaskExecuting(TaskConfigurationData taskConfiguration, SystemScanTaskParameter parameter)
        {
            base.OnTaskExecuting(taskConfiguration, parameter);
            // Bit 2 of ScanMode selects the rescan. ScanMode 3 passes because 3 & 2 == 2, while
            // ScanMode 1 or an OriginalScanId of 0 leaves the parameter unchanged.
            if ((parameter.ScanMode & 2 /* only if modified */) == 2 && parameter.OriginalScanId > 0)
            {
                parameter.RelativeSystemEntryPoints = this.calculateRescanRelativeSystemEntryPoints(parameter.OriginalScanId);
                // The rewritten parameter is stored back on the task configuration.
                taskConfiguration.Parameter = parameter;
            }
        }

        /// <summary>
        /// Builds the entry points for a rescan of the given scan, one per changed resource that
        /// lies at or under one of the scan's entry points.
        /// </summary>
        private RelativeSystemEntryPointData[] calculateRescanRelativeSystemEntryPoints(int originalScanId)
        {
            var scanInformation = this.resourceStorage.GetScanInformation(originalScanId);
            var modifiedResourceReferences = this.resourceScanStorage.GetModifiedScanResourceReferences(originalScanId);
            // Distinct ids keep the storage request and the dictionary keys free of repeats when
            // several relative entry points share a system entry point.
            var rootSystemEntryPointIds = scanInformation.RelativeSystemEntryPoints.Select(rsep => rsep.SystemEntryPointId).Distinct().ToArray();
            var rootSystemEntryPoints = this.systemStorage
                .GetSystemEntryPoints(rootSystemEntryPointIds)
                .ToDictionary(sep => sep.Id, sep => sep);

            // Collects the changed resources matched to each chosen entry point.
            var matchedRootResourceReferences = new Dictionary<RelativeSystemEntryPointData, List<ResourceReferenceData>>();
            foreach (var changedResource in modifiedResourceReferences)
            {
                RelativeSystemEntryPointData relativeSystemEntryPoint = null;
                // The connector is chosen by the changed resource's technology. It is only used
                // for entry points of that same technology.
                var connector = this.technologyConnectorRegistry.GetTechnologyConnector(changedResource.TechnologyId);
                foreach (var rsep in scanInformation.RelativeSystemEntryPoints)
                {
                    // Every SystemEntryPointId in the scan information must be among the loaded
                    // entry points; the dictionary indexer throws KeyNotFoundException otherwise.
                    if (rootSystemEntryPoints[rsep.SystemEntryPointId].TechnologyId == changedResource.TechnologyId)
                    {
                        var combinedResourceUri = connector.ConfigurationConnector.CombineUri(rootSystemEntryPoints[rsep.SystemEntryPointId].Uri, rsep.RelativeUri);
                        // A change matches when its URI equals the combined entry point URI or
                        // lies under it.
                        if (connector.ConfigurationConnector.AreUrisEqual(combinedResourceUri, changedResource.Uri)
                            || connector.ConfigurationConnector.IsChildUri(combinedResourceUri, changedResource.Uri)
                            )
                        {
                            // The first match is always taken. A later match replaces it only when
                            // IsChildUri holds between the URI built from the current root and the
                            // candidate's RelativeUri and the current combined URI.
                            if (relativeSystemEntryPoint == null || connector.ConfigurationConnector.IsChildUri(connector.ConfigurationConnector.CombineUri(rootSystemEntryPoints[rsep.SystemEntryPointId].Uri, relativeSystemEntryPoint.RelativeUri), combinedResourceUri))
                            {
                                // RootResourceId records the changed resource itself; its relative
                                // URI comes from GetRelativeUri over the changed and combined
                                // URIs.
                                relativeSystemEntryPoint = new RelativeSystemEntryPointData()
                                {
                                    RelativeUri = connector.ConfigurationConnector.GetRelativeUri(changedResource.Uri, combinedResourceUri),
                                    SystemEntryPointId = rsep.SystemEntryPointId,
                                    RootResourceId = changedResource.ResourceId
                                };
                            }
                        }
                    }
                }
                // Changed resources that match no entry point are dropped from the rescan.
                if (relativeSystemEntryPoint != null)
                {
                    // The key is a freshly created object, so how changes share a list depends on
                    // RelativeSystemEntryPointData's equality.
                    if (!matchedRootResourceReferences.TryGetValue(relativeSystemEntryPoint, out var list))
                    {
                        list = new List<ResourceReferenceData>();
                        matchedRootResourceReferences.Add(relativeSystemEntryPoint, list);
                    }
                    list.Add(changedResource);
                }
            }

            var relativeSystemEntryPointList = new List<RelativeSystemEntryPointData>();
            foreach (var entry in matchedRootResourceReferences)
            {
                // Groups whose system entry point was not loaded are skipped.
                if (rootSystemEntryPoints.TryGetValue(entry.Key.SystemEntryPointId, out var systemEntryPoint))
                {
                    var connector = this.technologyConnectorRegistry.GetTechnologyConnector(systemEntryPoint.TechnologyId);
                    // Resources are read back from the original scan, so their URI and Depth are
                    // those recorded in that scan.
                    foreach (var resource in this.resourceStorage.ReadResources(originalScanId, entry.Value.Select(rr => rr.ResourceId).ToArray()))
                    {
                        // One entry point per resource, relative to the system entry point's root
                        // and keeping the resource's recorded depth.
                        relativeSystemEntryPointList.Add(new RelativeSystemEntryPointData()
                        {
                            SystemEntryPointId = systemEntryPoint.Id,
                            RelativeUri = connector.ConfigurationConnector.GetRelativeUri(resource.Uri, systemEntryPoint.Uri),
                            RootResourceId = resource.ResourceId,
                            Depth = resource.Depth
                        });
                    }
                }
            }
            // If no change matched, the result is an empty array, and it still replaces the task's
            // entry points.
            return relativeSystemEntryPointList.ToArray();
        }
        #endregion
    }
}
