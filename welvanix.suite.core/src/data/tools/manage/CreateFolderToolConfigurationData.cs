namespace welvanix.suite.core.data.tools.manage
{
    /// <summary>
    /// Defines a CreateFolderTool configuration data.
    /// </summary>
    public sealed class CreateFolderToolConfigurationData
    {
        /// <summary>
        /// Gets or sets the paren system resource of the new folder.
        /// </summary>
        public technologies.core.data.scanner.ResourceData[] NewFolderParentResource { get; set; }

        /// <summary>
        /// Gets or sets the name for the folder to create.
        /// </summary>
        public string NewFolderName { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to assign the access rights to the resource from the cmd input folder uri.
        /// </summary>
        public bool NewFolderInheritAccessRights { get; set; }

        /// <summary>
        /// Gets or sets the deleted files modification comment.
        /// </summary>
        public string ModificationComment { get; set; }
    }
}
