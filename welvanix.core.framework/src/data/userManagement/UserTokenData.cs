using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// The user token.
  /// </summary>
  [PocoClass]
  public sealed class UserTokenData
  {
    /// <summary>
    /// User information.
    /// </summary>
    public WelvanixAccountInformationData UserInformation { get; set; }

    /// <summary>
    /// User session information.
    /// </summary>
    public UserSessionData Session { get; set; }
  }
} // end of namespace
