/*
 * Holds the error code strings Graph returns for unauthorized or denied requests, for a missing
 * Graph permission and for a mailbox that is not enabled for REST access.
 */
namespace welvanix.technologies.m365.constants
{
    public static class M365ODataErrorCodes
    {
        public const string Unauthorized = "Unauthorized";
        public const string AuthorizationRequestDenied = "Authorization_RequestDenied";
        public const string AuthenticationMSGraphPermissionMissing = "Authentication_MSGraphPermissionMissing";
        public const string ErrorAccessDenied = "ErrorAccessDenied";
        public const string MailboxNotEnabledForRestApi = "MailboxNotEnabledForRESTAPI";
    }
}
