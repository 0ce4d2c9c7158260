using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the user login data.
  /// </summary>
  [PocoClass]
  public sealed class UserLoginData
  {
    /// <summary>
    /// The user name to login with.
    /// </summary>
    public String UserName { get; set; }

    /// <summary>
    /// Password.
    /// </summary>
    public String Password { get; set; }

    /// <summary>
    /// Host name of the user.
    /// </summary>
    public String HostName { get; set; }
  }

} // end of namespace
