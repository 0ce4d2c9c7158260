namespace welvanix.core.framework.constants
{
  /// <summary>
  /// A list of messages for Notify used in core framework.
  /// </summary>
  public static class FrameworkNotifyMessages
  {
    /// <summary>
    /// Notification names are matched as exact strings by senders and receivers.
    /// </summary>
    public const string CredentialInvalidated = "welvanix.credential.invalidated";
    
    public const string CredentialChanged = "welvanix.credential.changed";

    public const string ConfigurationChanged = "welvanix.configuration.changed";
    /// <summary>
    /// The spelling storageAvailabe is part of the message identifier and must match on both sides.
    /// </summary>
    public const string ConfigurationStorageAvailable = "welvanix.configuration.storageAvailabe";

    public const string ClaimsChanged = "welvanix.claims.changed";
  }
}
