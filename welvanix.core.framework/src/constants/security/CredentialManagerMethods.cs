/*
 * Integer ids of credential manager operations: a ping, and get, set or delete of a user password.
 */
namespace welvanix.core.framework.constants.security
{
    public static class CredentialManagerMethods
    {
        public const int Ping = 0;
        public const int GetUserPassword = 1;
        public const int SetUserPassword = 2;
        public const int DeleteUserPassword = 3;
    }
}
