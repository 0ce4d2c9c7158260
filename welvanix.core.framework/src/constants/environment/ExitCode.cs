namespace welvanix.core.framework.constants.environment
{
  /// <summary>
  /// A list of contants for determining the result of a CARO service.
  /// </summary>
  public static class ExitCode
  {
    /// <summary>
    /// Indicates a successful run of the program.
    /// </summary>
    public const int Success = 0x00;

    /// <summary>
    /// If set, a warning happened.
    /// </summary>
    public const int Warning = 0x04;

    /// <summary>
    /// If set, an error has been occurred.
    /// </summary>
    public const int Error = 0x08;

    /// <summary>
    /// If set, a fatal error occurred and caused termination.
    /// </summary>
    public const int FatalError = 0x10;
  }
}
