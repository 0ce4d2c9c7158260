namespace welvanix.core.framework.constants.configuration
{
  /// <summary>
  /// Defines the categories for a configuration value.
  /// </summary>
  public static class ConfigurationCategories
  {
    /// <summary>
    /// Configuration values for the application.
    /// </summary>
    public const int ApplicationConfiguration = 1;
    
    /// <summary>
    /// The configuration values for the appearance of the user interface.
    /// </summary>
    public const int UserInterfaceSettings = 6;
  }
}
