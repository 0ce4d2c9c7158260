namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// The data to create an user account.
  /// </summary>
  public sealed class WelvanixAccountData
  {
    /// <summary>
    /// Basic account information.
    /// </summary>
    public WelvanixAccountInformationData AccountInformation { get; set; }

    /// <summary>
    /// The password hash.
    /// </summary>
    public string PasswordHash { get; set; } = null;
  }

} // end of namespace
