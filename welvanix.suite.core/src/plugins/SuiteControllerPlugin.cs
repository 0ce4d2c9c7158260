using System.Collections.Generic;

using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.system;
using welvanix.core.framework.interfaces.services;

using welvanix.core.framework.services;

namespace welvanix.suite.core.plugins
{
	/// <summary>
	/// WELVANIX Suite controller plugin.
	/// </summary>
	public sealed class SuiteControllerPlugin : IControllerPlugin
	{
		/// <summary>
		/// Gets the initialization rank.
		/// </summary>
		/// <value>Initialization rank</value>
		public int InitializationRank => 10000;

		/// <summary>
		/// Gets the services to be loaded by this plug-in.
		/// </summary>
		/// <param name="services">Services already registered</param>
		/// <returns>Services array</returns>
		public Service[] GetPluginServices(List<IFeature> services)
		{
			// register the Controller task handler components with only 1 instance
			services.GetService<ISystemHealthManager>(true).RegisterComponentType(8, 1, 1);

			// This plugin contributes no services; its only effect is registering the health
			// component above.
			return new Service[0];
		}

		///  <inheritdoc />
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
		}
	}
}
