using System.Collections.Generic;
using System.Linq;

using welvanix.core.framework;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.licenses;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.scripting;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;

namespace welvanix.suite.core.plugins
{
	/// <summary>
	/// WELVANIX Suite task engine plugin.
	/// </summary>
	public sealed class ToolTaskEnginePlugin : Service, ITaskEnginePlugin
	{
		/// <summary>
		/// Gets the initialization rank.
		/// </summary>
		/// <value>Initialization rank</value>
		public int InitializationRank => 1000;

		/// <summary>
		/// Gets the services to be loaded by this plug-in.
		/// </summary>
		/// <param name="services">Services already registered</param>
		/// <returns>Services array</returns>
		public Service[] GetPluginServices(List<IFeature> services)
		{
			// The task engine gets the framework script services, taking only those that are
			// Service instances.
			return FrameworkServiceClusters.ScriptServices.OfType<Service>().ToArray();
		}

		///  <inheritdoc />
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			// Storage for licenses and scripts is reached through these registered remote
			// references, not through local services.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ILicenseStorage>("welvanix.services.storage.license");
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IScriptStorage>("welvanix.services.storage.scripting");
		}
	}
}
