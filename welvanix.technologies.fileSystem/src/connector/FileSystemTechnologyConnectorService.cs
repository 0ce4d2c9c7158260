/*
 * Sets up the file system technology connectors when the service loads. If the
 * "simulation.enabled" setting is true, it uses simulation variants of the configuration, resource
 * and modification connectors; otherwise it uses the live ones. The ACL, analysis and access right
 * connectors are the same in both branches, and no account connector is set.
 */
using welvanix.technologies.core.constants;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.services;
using welvanix.core.framework.services.configuration;
using welvanix.technologies.core.data;
using welvanix.technologies.core.services;

namespace welvanix.technologies.fileSystem.connector
{
	/// <summary>
	/// Represents the file system technology connector service.
	/// </summary>
	public sealed class FileSystemTechnologyConnectorService : TechnologyConnectorService
	{
		protected override int TechnologyId => (int)TechnologyIds.FileSystem;

		protected override void Load()
		{
			base.Load();

			// The setting defaults to false when absent, so the live connectors are used unless
			// simulation is explicitly switched on.
			if (applicationConfiguration.GetValue("simulation.enabled", false))
			{
				ConfigurationConnector = new FileSystemSimulationTechnologyConfigurationConnector();
				// Of the connectors built here, only the simulated resource connector is given the
				// application configuration.
				ResourceConnector = new FileSystemSimulationTechnologyResourceConnector(applicationConfiguration);
				AccountConnector = null;
				AclConnector = new FileSystemTechnologyAccessControlListConnector();
				AnalysisConnector = new FileSystemTechnologyAnalysisConnector();
				ModificationConnector = new FileSystemSimulationTechnologyModificationConnector();
				AccessRightConnector = new FileSystemTechnologyAccessRightConnector();
			}
			else
			{
				ConfigurationConnector = new FileSystemTechnologyConfigurationConnector();
				ResourceConnector = new FileSystemTechnologyResourceConnector();
				AccountConnector = null;
				AclConnector = new FileSystemTechnologyAccessControlListConnector();
				AnalysisConnector = new FileSystemTechnologyAnalysisConnector();
				ModificationConnector = new FileSystemTechnologyModificationConnector();
				AccessRightConnector = new FileSystemTechnologyAccessRightConnector();
			}
		}
	}
}
