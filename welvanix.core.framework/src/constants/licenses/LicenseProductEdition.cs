using welvanix.core.framework.attributes;

namespace welvanix.core.framework.constants.licenses
{
  /// <summary>
  /// Editions are spaced 100 apart in ascending order, so a numeric comparison such as edition
  /// &gt;= Business can act as a feature level check.
  /// </summary>
  [PocoClass]
  public static class LicenseProductEdition
  {
    /// <summary>
    /// The software is unlicensed and has most limited features.
    /// </summary>
    public const int None = 0;

    /// <summary>
    /// The software is licensed but in an evaluation or similar restriction.
    /// </summary>
    public const int Express = 100;
    /// <summary>
    /// The software is licensed and supports basic business needs.
    /// </summary>
    public const int Essentials = 200;
    /// <summary>
    /// The software is licensed and supports common business needs.
    /// </summary>
    public const int Business = 300;
    /// <summary>
    /// The software is licensed and supports all business needs.
    /// </summary>
    public const int Enterprise = 400;
    /// <summary>
    /// A cloud hosted software.
    /// </summary>
    public const int Cloud = 500;
  }
}
