/*
 * Names the permission strings used for owner, edit and view access.
 */
namespace welvanix.technologies.m365.constants;

public static class M365Permissions
{
    public static string Owner = "owner";
    public static string Edit = "edit";
    public static string View = "view";
}
