/*-------------------------------------------------------*/
namespace welvanix.core.configuration.main.ui {
  /// <summary>
  /// Texts of the configurator main window.
  /// </summary>
  internal static class StringResources {
    public const string SupportRequest = "CARO Base Settings support request";
  }
}
/*-------------------------------------------------------*/
