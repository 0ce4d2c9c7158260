/*
 * Registers a feature reference by name and returns the interface, so calls can be chained, for
 * example .Register…<A>("a").Register…<B>("b").
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    public interface IRpcExternalReferenceRegistration : IFeature
    {
        IRpcExternalReferenceRegistration RegisterExternalFeatureReference<TService>(string featureName)
            where TService : IFeature;
    }
}
