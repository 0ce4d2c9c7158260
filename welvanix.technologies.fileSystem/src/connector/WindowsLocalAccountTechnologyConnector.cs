/*
 * Groups the seven WindowsLocalAccount sub-connectors behind ITechnologyConnector. Each is a
 * get-only auto-property with an initializer, so every connector instance creates its own set once
 * and returns the same objects on each read.
 */
#region Using Directives

using welvanix.technologies.core.interfaces.connector;
using welvanix.technologies.fileSystem.connector.childAcesCalculator;

#endregion

namespace welvanix.technologies.fileSystem.connector {

	/// <summary>
	/// This class defines a WindowsLocalAccount technology.
	/// </summary>
	public sealed class WindowsLocalAccountTechnologyConnector : ITechnologyConnector
	{
		#region Public Properties

		public ITechnologyConfigurationConnector ConfigurationConnector { get; } = new WindowsLocalAccountTechnologyConfigurationConnector();

		public ITechnologyResourceConnector ResourceConnector { get; } = new WindowsLocalAccountTechnologyResourceConnector();

		public ITechnologyAccountConnector AccountConnector { get; } = new WindowsLocalAccountTechnologyAccountConnector();

		public ITechnologyAccessControlListConnector AclConnector { get; } = new WindowsLocalAccountTechnologyAccessControlListConnector();

		public ITechnologyAnalysisConnector AnalysisConnector { get; } = new WindowsLocalAccountTechnologyAnalysisConnector();

		public ITechnologyModificationConnector ModificationConnector { get; } = new WindowsLocalAccountTechnologyModificationConnector();

		/// <summary>
		/// This connector lives in the childAcesCalculator namespace, which is why that using
		/// directive is needed.
		/// </summary>
		public ITechnologyAccessRightConnector AccessRightConnector { get; } = new WindowsLocalAccountTechnologyAccessRightConnector();

		#endregion

	}
}
