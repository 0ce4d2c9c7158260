using System.Xml.Serialization;

namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a MARS tool configuration data.
    /// </summary>
    public sealed class MarsToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the minimum authorized account references (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string[] MinimumAuthorizedAccountReferences { get; set; }

        /// <summary>
        /// Gets or sets the access right category id identifying the minimum authorization.
        /// </summary>
        public object MinimumAccessRightCategoryId { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the minimum authorized accounts can access resource being inherited.
        /// </summary>
        public bool MinimumIncludeIndirectAccessRights { get; set; } = true;
    }
}
