namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines an ERBE tool configuration data.
    /// </summary>
    public sealed class ErbeToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string AccountPassword { get; set; }
    }
}
