namespace welvanix.core.configuration.ui.controls
{
    /// <summary>
    /// Mark of a step in the step indicator.
    /// </summary>
    public enum StepState
    {
        None,
        NeedConfiguration,
        Configured
    }
}
