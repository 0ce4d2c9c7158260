using System.Collections.Generic;
using System.Linq;
using welvanix.technologies.m365.attributes.apiPermissionAttributes;

namespace welvanix.technologies.m365.extensions;

/// <summary>
///     Extensions for <see cref="GraphApiPermissionAttribute"/>.
/// </summary>
public static class GraphApiPermissionExtensions
{
    /// <summary>
    ///     Check if the required permission (read and/or modify) was assigned to the app and
    ///     therefore can be used to access the resource.
    /// </summary>
    public static bool ContainsPermission(this HashSet<string> assignedPermissions, GraphApiPermissionAttribute permission)
    {
        // A permission that needs modify access is satisfied only by the modify permission;
        // holding just the read permission returns false here.
        if (permission.NeedsModifyPermission  &&
            !assignedPermissions.Contains(permission.ModifyPermissionName)) return false;
        
        // For read-only needs, either permission is enough, since the modify permission also
        // grants read.
        if (assignedPermissions.Contains(permission.ModifyPermissionName) ||
            assignedPermissions.Contains(permission.ReadPermissionName)) return true;

        return false;
    }
}
