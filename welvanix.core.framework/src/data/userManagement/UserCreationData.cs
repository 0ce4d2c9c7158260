using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the data to create a user.
  /// </summary>
  [PocoClass]
  public sealed class UserCreationData
  {
    /// <summary>
    /// The user name.
    /// </summary>
    public String UserName { get; set; }

    /// <summary>
    /// The user password.
    /// </summary>
    public String Password { get; set; }

    /// <summary>
    /// List of role ids which should be present in the user.
    /// </summary>
    public Int32[] RoleIds { get; set; }
  }

} // end of namespace
