/*
 * Holds the fixed opening text of a client-secret authentication failure message.
 */
namespace welvanix.technologies.m365.constants
{
    public static class M365ErrorMessages
    {
        public const string AuthenticationFailedAfterRetries = "ClientSecretCredential authentication failed: Retry failed after ";
    }
}
