namespace welvanix.core.configuration.ui.types
{
    /// <summary>
    /// State of a wizard step: None before a step takes part, Unknown until first tested, Wait while it waits for
    /// its prerequisites, Checking while a test runs, then Pass or Fail.
    /// </summary>
    public enum ConfigurationState
    {
        None,
        Unknown,
        Wait,
        Checking,
        Pass,
        Fail
    }
}
