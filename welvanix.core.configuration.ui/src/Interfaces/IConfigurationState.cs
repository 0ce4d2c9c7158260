using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.Interfaces
{
    /// <summary>
    /// Something whose configuration has a test state.
    /// </summary>
    public interface IConfigurationState
    {
        ConfigurationState ConfigurationState { get; }
    }
}
