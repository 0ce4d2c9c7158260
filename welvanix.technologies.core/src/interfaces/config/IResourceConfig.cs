/*
 * Declares resource browsing driven by query and update data objects instead of separate ids.
 * Unlike IClaimsResourceConfig, the update call returns an array, and only the entry point call
 * takes a user id.
 */
namespace welvanix.technologies.core.interfaces.config
{
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.configuration;
    using welvanix.technologies.core.data.scanner;

    public interface IResourceConfig : IFeature
    {
        public ResourceData[] GetRootResources(LiveRootResourcesQueryData query);

        public ResourceData[] GetSystemEntryPointResources(int userId, LiveRootSystemEntryPointQueryData query);

        public ResourceData[] GetChildrenResources(LiveChildrenResourcesQueryData query);

        public ResourceData[] GetUpdatedResource(LiveResourcesUpdateData resourcesUpdate);
    }
}
