namespace welvanix.core.configuration.ui
{
    /// <summary>
    /// Texts of the configurator window.
    /// </summary>
    internal static class StringResources
    {
        public const string CaroIsGettingThingsDone = "CARO is getting things done ...";
    }
}
