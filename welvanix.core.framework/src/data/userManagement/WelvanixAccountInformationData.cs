using System;
using welvanix.core.framework.attributes;

namespace welvanix.core.framework.data.userManagement
{

  /// <summary>
  /// Represents the account name and description data.
  /// </summary>
  [PocoClass]
  public sealed class WelvanixAccountInformationData
  {
    /// <summary>
    /// Normaly this is the sha 1 hash code of the user name.
    /// </summary>
    public Int32 Id { get; set; }

    /// <summary>
    /// Organization name.
    /// </summary>
    public String Name { get; set; }

    /// <summary>
    /// Name description.
    /// </summary>
    public String Description { get; set; }

    /// <summary>
    /// The roles the user likes to perform.
    /// </summary>
    public WelvanixAccountRoleData[] Roles { get; set; }

    /// <summary>
    /// The date and time the user was created.
    /// </summary>
    public DateTime Created { get; set; }

    /// <summary>
    /// The date and time the user was deleted.
    /// </summary>
    public DateTime Deleted { get; set; } = DateTime.MinValue;

    /// <summary>
    /// True if the user account is active.
    /// </summary>
    public bool IsActive { get; set; }

    /// <summary>
    /// Gets or sets the account type.
    /// </summary>
    public Int32 Type { get; set; } = 0;

    /// <summary>
    /// True if the user is deleted.
    /// </summary>
    public Boolean IsDeleted { get; set; } = false;
  }

} // end of namespace
