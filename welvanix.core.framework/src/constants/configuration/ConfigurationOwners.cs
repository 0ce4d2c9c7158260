namespace welvanix.core.framework.constants.configuration
{
  // ReSharper disable once InconsistentNaming
  public static class ConfigurationOwners
  {
    /// <summary>
    /// Owner id 0 stands for the application itself.
    /// </summary>
    public const int DefaultApplicationOwnerId = 0;
  }
}
