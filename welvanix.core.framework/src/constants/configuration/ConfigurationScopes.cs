namespace welvanix.core.framework.constants.configuration
{
  /// <summary>
  /// Indicates a list of well known scopes for a generic configuration. Some modules can use any scope, so these constants are not mandatory!
  /// </summary>
  // ReSharper disable once InconsistentNaming
  public static class ConfigurationScopes
  {
    /// <summary>
    /// The global scope is the default and should be valid for all organizations, sites, agents, roles and users. Should at least always be provided!
    /// </summary>
    public const int Global = 0;
    /// <summary>
    /// An organization; will not be evaluated.
    /// </summary>
    public const int Organization = 1;
    /// <summary>
    /// A site configuration that is valid within an automation/security domain only.
    /// </summary>
    public const int Site = 2;
    /// <summary>
    /// A task agent configuration.
    /// </summary>
    public const int Agent = 3;
    /// <summary>
    /// A role configuration.
    /// </summary>
    public const int Role = 4;
    /// <summary>
    /// A user configuration.
    /// </summary>
    public const int User = 5;
  }
}
