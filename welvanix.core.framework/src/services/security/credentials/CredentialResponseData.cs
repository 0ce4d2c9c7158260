namespace welvanix.core.framework.services.security.credentials
{
    /// <summary>
    /// The credential manager server's answer: the method's result, or the error message.
    /// </summary>
    public sealed class CredentialResponseData
    {
        public object Result { get; set; }

        public string Error { get; set; }
    }
}
