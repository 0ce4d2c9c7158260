/*
 * Builds the Active Directory connector from a set of sub-connectors, picking simulated or live
 * implementations at load time from one configuration flag. The account, ACL, analysis and
 * access-right connectors are the same either way; only the configuration, resource and
 * modification connectors change.
 */
namespace welvanix.technologies.activeDirectory.connector
{
    using welvanix.core.framework.interfaces.configuration;
    using welvanix.core.framework.services;
    using welvanix.technologies.core.interfaces.connector;
    using welvanix.technologies.core.services;

    /// <summary>
    /// The active directory technology connector.
    /// </summary>
    public sealed class ActiveDirectoryTechnologyConnectorService : TechnologyConnectorService
    {
        #region Protected Properties

        /// <summary>
        /// Fixed technology identifier this connector reports to its base class.
        /// </summary>
        protected override int TechnologyId => 1;

        #endregion

        #region Protected Methods

        protected override void Load()
        {
            base.Load();

            var configuration = this.applicationConfiguration;
            // The flag defaults to false, so a missing simulation.enabled key selects the live
            // connectors.
            if (configuration.GetValue("simulation.enabled", false))
            {
                // Only the simulated connectors take constructor arguments: the configuration
                // connector gets the service manager and the resource connector gets the
                // application configuration.
                this.ConfigurationConnector = new ActiveDirectorySimulationTechnologyConfigurationConnector(this.ServiceManager);
                this.ResourceConnector = new ActiveDirectorySimulationTechnologyResourceConnector(configuration);
                this.AccountConnector = new ActiveDirectoryTechnologyAccountConnector();
                this.AclConnector = new ActiveDirectoryTechnologyAccessControlListConnector();
                this.AnalysisConnector = new ActiveDirectoryTechnologyAnalysisConnector();
                this.ModificationConnector = new ActiveDirectorySimulationTechnologyModificationConnector();
                this.AccessRightConnector = new ActiveDirectoryTechnologyAccessRightConnector();
            }
            else
            {
                // Live connectors are created without arguments; the live resource connector
                // fetches its services later from the service manager passed to each call.
                this.ConfigurationConnector = new ActiveDirectoryTechnologyConfigurationConnector();
                this.ResourceConnector = new ActiveDirectoryTechnologyResourceConnector();
                this.AccountConnector = new ActiveDirectoryTechnologyAccountConnector();
                this.AclConnector = new ActiveDirectoryTechnologyAccessControlListConnector();
                this.AnalysisConnector = new ActiveDirectoryTechnologyAnalysisConnector();
                this.ModificationConnector = new ActiveDirectoryTechnologyModificationConnector();
                this.AccessRightConnector = new ActiveDirectoryTechnologyAccessRightConnector();
            }
        }

        #endregion
    }
}
