/*
 * Declares a feature for browsing resources for a claim and a technology: root resources by a
 * filter string, the children of a parent resource, and a refreshed copy of one resource. Each
 * call takes a credential id, and claimId and technologyId are both marked as routing parameters
 * with index 0.
 */
namespace welvanix.technologies.core.interfaces.config
{
    using welvanix.core.framework.attributes;
    using welvanix.core.framework.interfaces.services;
    using welvanix.technologies.core.data.scanner;

    [RpcProxyRetrySeconds(1)]
    public interface IClaimsResourceConfig : IFeature
    {
        public ResourceData[] GetRootResources([RpcRoutingParameter(0)] int claimId, [RpcRoutingParameter(0)] int technologyId, int credentialId, string filter);

        /// <summary>
        /// GetChildrenResources carries its own RpcProxyRetrySeconds value of 0 instead of the 1
        /// set on the interface.
        /// </summary>
        [RpcProxyRetrySeconds(0)]
        public ResourceData[] GetChildrenResources([RpcRoutingParameter(0)] int claimId, [RpcRoutingParameter(0)] int technologyId, int credentialId, ResourceData parentResource);

        public ResourceData GetUpdatedResource([RpcRoutingParameter(0)] int claimId, [RpcRoutingParameter(0)] int technologyId, int credentialId, ResourceData resource, welvanix.technologies.core.data.configuration.SystemEntryPointData systemEntryPoint);
    }
}
