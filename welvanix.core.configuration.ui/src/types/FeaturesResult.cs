/*
 * Summarises Windows feature states. It reports whether every requested feature name appears as
 * Enabled, and whether any feature has a pending change that needs a restart.
 */
using System.Collections.Generic;
using System.Linq;

namespace welvanix.core.configuration.ui.types
{
    public sealed class FeaturesResult
    {
        public WindowsFeatureStateItem[] FeatureStates { get; }
        public bool AreAllFeaturesEnabled { get; }
        public bool IsRestartRequired { get; }

        public FeaturesResult(WindowsFeatureStateItem[] featureStates, HashSet<string> requestedFeatures)
        {
            FeatureStates = featureStates;
            // An empty requested set gives true. Names match exactly and case-sensitively through
            // ==.
            AreAllFeaturesEnabled = requestedFeatures.All(f => featureStates.Any(fs => fs.Name == f && fs.State == constants.WindowsFeatureState.Enabled));
            IsRestartRequired = FeatureStates.Any(fs => fs.RequiresRestart);
        }
    }
}
