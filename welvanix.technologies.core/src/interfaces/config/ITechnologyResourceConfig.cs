/*
 * Per-technology form of the claim resource calls: claim and technology ids are gone from the
 * signatures, and TechnologyId is a property instead. RoutingParameterSets is a settable jagged
 * array, and RoutingParameterSetsChanged hands a TechnologyResourceConfigService to its handlers.
 */
namespace welvanix.technologies.core.interfaces.config
{
    using System;
    using welvanix.technologies.core.data.scanner;
    using welvanix.technologies.core.services.claims;

    public interface ITechnologyResourceConfig
    {
        public int TechnologyId { get; }

        public object[][] RoutingParameterSets { get; set; }

        public event Action<TechnologyResourceConfigService> RoutingParameterSetsChanged;

        public ResourceData[] GetRootResources(int credentialId, string filter);

        public ResourceData[] GetChildrenResources(int credentialId, ResourceData parentResource);

        public ResourceData GetUpdatedResource(int credentialId, ResourceData resource, welvanix.technologies.core.data.configuration.SystemEntryPointData systemEntryPoint);
    }
}
