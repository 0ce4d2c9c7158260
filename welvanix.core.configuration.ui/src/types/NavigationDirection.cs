namespace welvanix.core.configuration.ui.types
{
    /// <summary>
    /// Direction a wizard step asks to move in.
    /// </summary>
    public enum NavigationDirection
    {
        Back,
        Next
    }
}
