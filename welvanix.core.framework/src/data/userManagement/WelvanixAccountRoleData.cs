using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the role data in the organization.
  /// </summary>
  [PocoClass]
  public sealed class WelvanixAccountRoleData
  {
    /// <summary>
    /// The class id
    /// </summary>
    public Int32 Id { get; set; }

    /// <summary>
    /// The role name
    /// </summary>
    public String Name { get; set; }

    /// <summary>
    /// The role description
    /// </summary>
    public String Description { get; set; }

    /// <summary>
    /// The role priority when compared to other roles
    /// </summary>
    public Int32 Priority { get; set; } = 0;

    /// <summary>
    /// If true the role can't be changed
    /// </summary>
    public bool IsReadOnly { get; set; } = false;

    /// <summary>
    /// String describing the access rights of the role
    /// </summary>
    public String AccessRights { get; set; }
  }

} // end of namespace
