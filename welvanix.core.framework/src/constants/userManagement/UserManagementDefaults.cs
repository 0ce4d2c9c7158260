/*
 * Default name, description and access rights for an administrator role, and default credentials
 * for an administrator user.
 */
namespace welvanix.core.framework.constants.userManagement
{
    public static class UserManagementDefaults
    {
        public const string DefaultAdminRoleName = "Administrator";
        public const string DefaultAdminRoleDescription = "The default role for all administrators.";
        public const string DefaultAdminRoleAccessRights = ".*";

        public const string DefaultAdminUserName = "admin";
        public const string DefaultAdminUserPassword = "admin";
    }
}
