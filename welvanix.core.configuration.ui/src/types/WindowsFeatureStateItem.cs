/*
 * Holds one Windows feature's name and state. It derives RequiresRestart from the state, which
 * FeaturesResult reads to detect pending changes.
 */
using welvanix.core.configuration.constants;

namespace welvanix.core.configuration.ui.types
{
    public sealed class WindowsFeatureStateItem
    {
        public string Name { get; }
        public WindowsFeatureState State { get; }
        public bool RequiresRestart { get; }

        public WindowsFeatureStateItem(string name, WindowsFeatureState state)
        {
            Name = name;
            State = state;
            // Only the two pending states need a restart; Enabled and Disabled do not.
            RequiresRestart = state == WindowsFeatureState.DisablePending ||
                              state == WindowsFeatureState.EnablePending;
        }
    }
}
