namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// A request to the credential manager server; Method is one of CredentialManagerMethods.
    /// </summary>
    public sealed class CredentialRequestData
    {
        public int Method { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
