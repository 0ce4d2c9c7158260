namespace welvanix.core.framework.constants.configuration
{
  /// <summary>
  /// Defines universal names for configuration values that are frequently used.
  /// </summary>
  public static class ConfigurationValueNames
  {
    /// <summary>
    /// Selects the configuration value being the user's settings.
    /// </summary>
    public const string UserSettings = "userSettings";
  }
}
