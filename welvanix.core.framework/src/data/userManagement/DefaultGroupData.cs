using System;
using Newtonsoft.Json;

using welvanix.core.framework.data.security;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the datafor a default group.
  /// </summary>
  public sealed class DefaultGroupData
  {
    /// <summary>
    /// A reference to the user group.
    /// </summary>
    [JsonProperty("accountReference")] public AccountReferenceData AccountReference { get; set; }

    /// <summary>
    /// The user group description.
    /// </summary>
    [JsonProperty("description")] public String Description { get; set; }

    /// <summary>
    /// True is the user group is local and false if it's global.
    /// </summary>
    [JsonProperty("isLocal")] public Boolean IsLocal { get; set; }

    /// <summary>
    /// The roles used for this user group.
    /// </summary>
    [JsonProperty("roles")] public String[] Roles { get; set; }
  }

} // end of namespace
