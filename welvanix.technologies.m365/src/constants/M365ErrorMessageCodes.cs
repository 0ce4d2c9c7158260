/*
 * Holds the sign-in error codes for an unknown tenant, an unknown app id and a wrong client
 * secret.
 */
namespace welvanix.technologies.m365.constants
{
    public static class M365ErrorMessageCodes
    {
        public const string AuthorizationInvalidTenant = "AADSTS90002";
        public const string AuthorizationInvalidAppId = "AADSTS700016";
        public const string AuthorizationInvalidClientSecret = "AADSTS7000215";
    }
}
