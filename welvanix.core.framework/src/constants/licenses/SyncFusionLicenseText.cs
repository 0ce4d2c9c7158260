namespace welvanix.core.framework.constants.licenses
{
  /// <summary>
  /// Represent an actual syncfusion license if it will be used.
  /// </summary>
  public static class SyncFusionLicenseText
  {
    /// <summary>
    /// Placeholder to be replaced with the real key.
    /// </summary>
    public const string Value = "<SYNCFUSION_LICENSE_KEY>";
  }
}
