/*
 * Plugs the suite's tool-controller services into the host. GetPluginServices ignores the list it
 * is given and returns a fixed array of new instances: license storage, system fingerprinting,
 * tool management and control, account reference resolution and caching, the connector registry,
 * language strings, and the tool handlers. RegisterExternalResources then binds five storage
 * interfaces under six names to remote features, through the IRpcExternalReferenceRegistration
 * feature taken from the service manager. The class both derives from Service and implements
 * IControllerPlugin, and its InitializationRank of 1000 is lower than the 10000 of the suite
 * controller plugin.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.security;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.core.framework.services.licenses;
using welvanix.core.framework.services.security.systemFingerPrint;
using welvanix.suite.core.services;
using welvanix.suite.core.services.toolHandlers;
using welvanix.suite.core.services.toolHandlers.clean;
using welvanix.suite.core.services.toolHandlers.manage;
using welvanix.suite.core.services.toolHandlers.report;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.configuration;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.core.services.scan;
using welvanix.technologies.m365.services.resolver;
using System.Collections.Generic;

namespace welvanix.suite.core.plugins
{
	/// <summary>
	/// Description of ToolControllerPlugin.
	/// </summary>
	public sealed class ToolControllerPlugin : Service, IControllerPlugin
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
			// Every tool handler must be listed here to be available; a handler missing from this
			// list is never registered.
			return new Service[]
			{
				new LicenseStorageService(),
				new SystemFingerPrintService(),
				new ToolManagerService(),
				new ToolControllerService(),
				new AccountReferenceResolverService(),
				new NameToSidAccountReferenceTypeResolverService(),
				new NameToGuidAccountReferenceTypeResolverService(),
				new GuidToGuidAccountReferenceTypeResolverService(),
				new TechnologyConnectorRegistryService(),
				new SuiteLanguageStringResourceService(),
				new AccountCacheService(),
				new ArcaToolHandlerService(),
				new BaksToolHandlerService(),
				new DarsToolHandlerService(),
				new DukeToolHandlerService(),
				new EbisToolHandlerService(),
				new EfisToolHandlerService(),
				new ErbeToolHandlerService(),
				new FrakToolHandlerService(),
				new LarsToolHandlerService(),
				new MarsToolHandlerService(),
				new RapaToolHandlerService(),
				new SaraToolHandlerService(),
				new TeusToolHandlerService(),
				new VassToolHandlerService(),
				new CustomManageToolHandlerService(),
				new CreateFolderToolHandlerService(),
				new CommonReportToolHandlerService()
			};
		}

		///  <inheritdoc />
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			// These storages are reached remotely under these names; the two account storage
			// references share one interface but use separate names for cache and write.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
			// Each registration fetches the registration feature again through GetFeature instead
			// of keeping it in a local variable, so every line stands on its own and can be moved
			// or removed alone.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ISystemStorage>("welvanix.technologies.systemStorage");
			// The cache reference for account storage; the write reference on the next line has
			// the same interface type, so the name string is all that tells the two apart.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IAccountStorage>("welvanix.analyzer.accountCacheStorage");
			// Write reference for account storage; swapping this name with the cache name above
			// would point each reference at the other remote feature.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IAccountStorage>("welvanix.analyzer.accountWriteStorage");
			// Resource storage is bound the same way, by its interface type and a fixed name
			// string.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<IResourceStorage>("welvanix.resource.storage");
			// Credential storage is the last reference; its name follows the "welvanix.services"
			// prefix like the task configuration storage rather than the analyzer or technologies
			// prefixes.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true).RegisterExternalFeatureReference<ICredentialStorage>("welvanix.services.storage.credential");
		}
	}
}
