namespace welvanix.core.framework.constants.logging
{
  /// <summary>
  /// Defines the level of log messages.
  /// </summary>
  public enum LogLevel
  {
    /// <summary>
    /// The error level.
    /// </summary>
    Error,
    /// <summary>
    /// The warning level.
    /// </summary>
    Warning,
    /// <summary>
    /// The informational level.
    /// </summary>
    Info,
    /// <summary>
    /// The debug level.
    /// </summary>
    Debug,
    /// <summary>
    /// The fine grained tracing level.
    /// </summary>
    Trace
  }
}
