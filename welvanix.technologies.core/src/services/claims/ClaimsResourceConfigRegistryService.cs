/*
 * Routes resource browsing calls, by technology id, to the technology resource configuration
 * registered for it. It also publishes the combined routing parameter sets of all registered
 * configurations to the routing base. The registry subscribes to each configuration's change event
 * as that configuration registers. The published sets are therefore rebuilt and activated at
 * startup and again whenever any registered configuration reports a change. The claim id passed
 * into the browsing calls is not forwarded.
 */
#region Using Directives

using System.Collections.Generic;

using welvanix.core.framework.services.communication.rpc;
using welvanix.technologies.core.data.configuration;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.config;
using welvanix.technologies.core.interfaces.configuration;

#endregion

namespace welvanix.technologies.core.services.claims
{
    public sealed class ClaimsResourceConfigRegistryService : ParameterRoutedFeatureService, IClaimsResourceConfigRegistry
    {
        protected override string ServiceName => "welvanix.technologies.resourceConfig";

        /// <summary>
        /// Holds the combined sets of every registered technology. collectAllRoutingParameterSets
        /// replaces the whole array each time.
        /// </summary>
        protected override object[][] RoutingParameterSets { get; set; }

        /// <summary>
        /// Keyed by TechnologyId; a later registration with the same id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<int, ITechnologyResourceConfig> technologyResourceConfigs = new Dictionary<int, ITechnologyResourceConfig>();
        
        protected override void Startup()
        {
            base.Startup();
            // Sets are collected before activation, so routing starts with the configurations
            // registered before startup.
            collectAllRoutingParameterSets();
            ActivateRoutingParameterSets();
        }
 
        public ResourceData[] GetRootResources(int claimId, int technologyId, int credentialId, string filter)
        {
            // The indexer throws KeyNotFoundException for a technology id with no registered
            // configuration. The claimId argument is not used.
            return technologyResourceConfigs[technologyId].GetRootResources(credentialId, filter);
        }

        public ResourceData[] GetChildrenResources(int claimId, int technologyId, int credentialId, ResourceData parentResource)
        {
            return technologyResourceConfigs[technologyId].GetChildrenResources(credentialId, parentResource);
        }

        public ResourceData GetUpdatedResource(int claimId, int technologyId, int credentialId, ResourceData resource, SystemEntryPointData systemEntryPoint)
        {
            return technologyResourceConfigs[technologyId].GetUpdatedResource(credentialId, resource, systemEntryPoint);
        }

        public void RegisterTechnologyClaimsResourceConfig(ITechnologyResourceConfig technologyResourceConfig)
        {
            technologyResourceConfigs[technologyResourceConfig.TechnologyId] = technologyResourceConfig;
            // A change from this configuration rebuilds the sets from all registered
            // configurations, not only from the one that changed.
            technologyResourceConfig.RoutingParameterSetsChanged += trc =>
            {
                collectAllRoutingParameterSets();
                ActivateRoutingParameterSets();
            };
        }

        private void collectAllRoutingParameterSets()
        {
            var routingParameterSets = new List<object[]>();
            foreach (var technologyResourceConfig in technologyResourceConfigs.Values)
            {
                var configRoutingParameterSets = technologyResourceConfig.RoutingParameterSets;
                // Null or empty sets are skipped. For example, configurations with 2 sets, null
                // and 1 set give 3 combined sets.
                if (configRoutingParameterSets != null && configRoutingParameterSets.Length > 0)
                {
                    routingParameterSets.AddRange(configRoutingParameterSets);
                }
            }
            RoutingParameterSets = routingParameterSets.ToArray();
        }
    }
}
