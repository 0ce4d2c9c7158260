/*
 * Before a resource scan task runs, extends the entry point's property name pattern with the
 * resource property names requested by every analyzer configuration for that entry point's
 * technology. The pattern is treated as a '|' separated list. Existing and requested names are
 * merged without duplicates and joined back with '|'. The updated parameter is then stored on the
 * task configuration.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.tasks;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using System.Linq;

namespace welvanix.technologies.core.services.scan
{
    /// <summary>
    /// Defines a service that adds the resource property names requested by the analyzers to the scan configuration.
    /// </summary>
    /// <seealso cref="TaskEventHandlerBaseService&lt;welvanix.technologies.core.data.scanner.ResourceScanTaskParameter&gt;" />
    public sealed class AddScanPropertyNamesTaskEventHandlerService : TaskEventHandlerBaseService<ResourceScanTaskParameter>
    {
        #region Dependencies        
        /// <summary>
        /// Gets or sets the analyzer information registry.
        /// </summary>
        /// <value>
        /// The analyzer information registry.
        /// </value>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;
        #endregion

        #region Properties
        /// <inheritdoc/>
        public override string TaskTypeId => "welvanix.scanner.resource";
        #endregion

        #region Methods
        /// <inheritdoc/>
        protected override void OnTaskExecuting(TaskConfigurationData taskConfiguration, ResourceScanTaskParameter parameter)
        {
            // The base handler runs before the pattern is changed.
            base.OnTaskExecuting(taskConfiguration, parameter);
            // Worked example: pattern "Name|Size" and analyzer names ["Size", "Owner"] give
            // "Name|Size|Owner". A null pattern splits into a single empty string, so names
            // ["Owner"] give "|Owner". Only configurations whose TechnologyIds contain the entry
            // point's TechnologyId contribute. The final ToHashSet drops repeats, but a HashSet
            // does not guarantee the order of the joined result.
            parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern = string.Join(
                "|",
                (parameter.EntryPoint.ScanConfiguration.PropertyNameRegexPattern ?? string.Empty)
                    .Split('|')
                    .Union(
                        analyzerInformationRegistry
                            .GetAnalyzerConfigurations(null)
                            .Where(rc => rc.TechnologyIds.Contains(parameter.EntryPoint.TechnologyId))
                            .Aggregate(
                                new System.Collections.Generic.List<string>(),
                                (list, rc) =>
                                {
                                    // A configuration with null ResourcePropertyNames adds nothing
                                    // instead of failing.
                                    list.AddRange(rc.ResourcePropertyNames ?? System.Array.Empty<string>());
                                    return list;
                                }
                            )
                    )
                    .ToHashSet()
            );
            // The changed parameter is written back so the task configuration carries the new
            // pattern.
            taskConfiguration.Parameter = parameter;
        }
        #endregion
    }
}
