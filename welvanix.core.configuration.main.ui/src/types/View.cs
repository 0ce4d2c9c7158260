/*-------------------------------------------------------*/
namespace welvanix.core.configuration.main.ui.types {
  public enum View {
    /// <summary>
    /// None is declared first, so it is this enum's default value, zero.
    /// </summary>
    None,
    Home,
    UnitConfiguration,
    Summary,
  }
}
/*-------------------------------------------------------*/
