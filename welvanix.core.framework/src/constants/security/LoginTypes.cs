namespace welvanix.core.framework.constants.security
{
  /// <summary>
  /// Well known Windows login types.
  /// </summary>
  public static class LoginTypes
  {
    /// <summary>
    /// Interactive (including RDP)
    /// </summary>
    public const int Interactive = 2; // Interactive (including RDP)!

    /// <summary>
    /// Network (File/Resource access)
    /// </summary>
    public const int NetworkClearText = 8; // NetworkClearText (File/Resource access)

    /// <summary>
    /// Network (File/Resource access)
    /// </summary>
    public const int Network = 3; // Network (File/Resource access)
    /// <summary>
    /// Batch (Scheduled Task)
    /// </summary>
    public const int Batch = 4; // Batch (Scheduled Task)
    /// <summary>
    /// Service account
    /// </summary>
    public const int Service = 5; // Service account!

    /// <summary>
    /// Converts the well known value to its constant number.
    /// </summary>
    public static int ToLoginType(this string loginTypeText)
    {
      // Any text not matched below, including null and differently cased names, falls through to
      // Interactive.
      switch (loginTypeText)
      {
        // Type2 : Interactive (including RDP)
        // Type3 : Network (File/Resource access)
        // Type4 : Batch (Scheduled Task)
        // Type5 : Service account
        // Type8 : NetworkClearText (File/Resource access)
        case "NetworkClearText":
          return NetworkClearText;
        case "Network":
          return Network;
        case "Batch":
          return Batch;
        case "Service":
          return Service;
        // Unknown or null input yields Interactive rather than an error, so a misspelled name
        // silently becomes login type 2.
        default:
          return Interactive;
      }
    }

  }
}
