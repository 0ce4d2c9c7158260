namespace welvanix.technologies.core.interfaces.connector
{
    /// <summary>
    /// Main entry point for accessing technology specific interfaces.
    /// Contains interfaces with functionality for the different parts
    /// of the WELVANIX framework.
    /// </summary>
    public interface ITechnologyConnector
    {
        /// <summary>
        /// A reference to the configuration connector interface.
        /// </summary>
        public ITechnologyConfigurationConnector ConfigurationConnector { get; }

        /// <summary>
        /// A reference to the resource connector interface.
        /// </summary>
        public ITechnologyResourceConnector ResourceConnector { get; }

        /// <summary>
        /// A reference to the account connector interface.
        /// </summary>
        public ITechnologyAccountConnector AccountConnector { get; }

        /// <summary>
        /// A reference to the access control list connector interface.
        /// </summary>
        public ITechnologyAccessControlListConnector AclConnector { get; }

        /// <summary>
        /// A reference to the analysis connector interface.
        /// </summary>
        public ITechnologyAnalysisConnector AnalysisConnector { get; }

        /// <summary>
        /// A reference to the modification connector interface.
        /// </summary>
        public ITechnologyModificationConnector ModificationConnector { get; }

        /// <summary>
        /// A reference to the access right connector interface.
        /// </summary>
        public ITechnologyAccessRightConnector AccessRightConnector { get; }
    }
}
