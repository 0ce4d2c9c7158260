namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a SARA tool configuration data.
    /// </summary>
    public sealed class SaraToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets a flag indicating whether to check custom shares (accessible remotely).
        /// </summary>
        public bool CheckCustomShareExistence { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to check if open shares are in use.
        /// </summary>
        public bool CheckOpenShare { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to check if the custom share has inherited access rights to the parent local folder.
        /// </summary>
        public bool CheckInheritedShareAccessRights { get; set; } = true;

        /// <summary>
        /// Gets or sets a flag indicating whether to check if the custom share has Everyone full access rights.
        /// </summary>
        public bool CheckEveryoneShareFullAccess { get; set; } = true;
    }
}
