using System;

using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// The data used to change the user password.
  /// </summary>
  [PocoClass]
  public sealed class UserPasswordChangeData
  {
    /// <summary>
    /// Both passwords travel in clear text inside this object; avoid logging it.
    /// </summary>
    public String CurrentPassword { get; set; }
    public String NewPassword { get; set; }
  }

} // end of namespace
