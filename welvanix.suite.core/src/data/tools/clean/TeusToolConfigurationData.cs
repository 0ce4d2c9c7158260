namespace welvanix.suite.core.data.tools.clean
{
    /// <summary>
    /// Defines a TEUS tool configuration data.
    /// </summary>
    public sealed class TeusToolConfigurationData : CleanToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        public string AccountName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string AccountPassword { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to remove unresolved ACE accounts (no account in DB or DNS failure).
        /// </summary>
        public bool RemoveUnresolvedAceAccounts { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to change unresolved ACL owner.
        /// </summary>
        public bool ChangeUnresolvedAclOwnerAccount { get; set; }

        /// <summary>
        /// Gets or sets the account reference for ACL owner change (account:&lt;id&gt;|&lt;name&gt;).
        /// </summary>
        public string DefaultOwner { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to change the children owner of a folder owner being changed.
        /// </summary>
        public bool ModifyChildrenOwner { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to change the documents owner of a folder owner being changed.
        /// </summary>
        public bool ModifyDocumentsOwner { get; set; }
    }
}
