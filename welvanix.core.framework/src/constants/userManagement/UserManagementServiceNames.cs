/*
 * Service names for user management; each storage name is the main name followed by a
 * dot-separated suffix.
 */
namespace welvanix.core.framework.constants.userManagement
{
    public static class UserManagementServiceNames
    {
        public const string UserManagementServiceName = "welvanix.userManagement";
        public const string UserStorageServiceName = "welvanix.userManagement.userStorage";
        public const string UserSessionStorageServiceName = "welvanix.userManagement.userSessionStorage";
    }
}
