/*
 * Feature contract that registers feature factories by name with local and global singleton flags,
 * removes them by name, and returns typed references to named features.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.communication
{
    [SuppressTracing]
    public interface IRpc : IFeature
    {
        void RegisterFeatureInstance(string featureName, Func<object> featureCreator, bool isLocalSingleton, bool isGlobalSingleton);
        void UnregisterFeatureInstance(string featureName);

        TFeature GetFeatureReference<TFeature>(string featureName);
    }
}
