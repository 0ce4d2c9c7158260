using System.Collections.Generic;
using welvanix.core.configuration.constants;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.configuration.interfaces
{
    /// <summary>
    /// Queries and enables operating system features by name. Names are passed as a hash set, so
    /// duplicates collapse.
    /// </summary>
    public interface IWindowsFeatures : IFeature
    {
        /// <summary>
        /// Get the state of the specified features.
        /// </summary>
        /// <param name="featureNames">The hash set of feature names.</param>
        /// <param name="useCache">Optional parameter to determine whether to use a cached result or sync with the system.</param>
        /// <returns>A dictionary containing the feature name and its corresponding state.</returns>
        Dictionary<string, WindowsFeatureState> GetFeatureStates(HashSet<string> featureNames, bool useCache = false);

        /// <summary>
        /// Enable the specified features.
        /// </summary>
        /// <param name="featureNames">The hash set of feature names.</param>
        void EnableFeatures(HashSet<string> featureNames);
    }
}
