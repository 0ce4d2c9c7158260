using System;

using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the data of a user.
  /// </summary>
  [PocoClass]
  public sealed class UserSessionData
  {
    /// <summary>
    /// The user id.
    /// </summary>
    public Int32 UserId { get; set; } = 0;

    /// <summary>
    /// The host name used with this token.
    /// </summary>
    public String HostName { get; set; }

    /// <summary>
    /// Contains the unique user session id.
    /// </summary>
    public Guid SessionId { get; set; } = Guid.Empty;

    /// <summary>
    /// The time the token is valid.
    /// </summary>
    public DateTime ValidUntil { get; set; } = DateTime.MinValue;
  }

} // end of namespace
