/*
 * Gives the task engine host its executor services, account reference resolvers and shared id and
 * connector services, and binds storage and registry interfaces to names published elsewhere. The
 * host takes the array from GetPluginServices as new services, while RegisterExternalResources
 * maps each interface to its published name through the RPC registration feature. The thirteen
 * executors here pair one-to-one with the thirteen workflow ids registered in
 * CoreTechnologiesStoragePlugin, so the two lists must be changed together.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.core.framework.services.uniqueIds;
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.core.services.localization;
using welvanix.technologies.core.services.scan;
using welvanix.technologies.core.tasks.analyzer;
using welvanix.technologies.core.tasks.review;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.tasks.modification;
using welvanix.technologies.core.tasks.scanner;

namespace welvanix.technologies.core.plugins
{
	/// <summary>
	/// Task engine plugin that provides an executor for each workflow id registered by the storage
	/// plugin, plus account reference resolvers.
	/// </summary>
	public class CoreTechnologiesTaskEnginePlugin : Service, ITaskEnginePlugin
	{
		#region Properties

		public int InitializationRank
		{
			get
			{
				return 0;
			}
		}

		#endregion

		#region ITaskEnginePlugin

		/// <summary>
		/// Leaving an executor out of this list while its workflow stays registered would leave
		/// tasks of that kind with no executor on this side.
		/// </summary>
		public Service[] GetPluginServices(List<IFeature> services)
		{
			// A new array and new instances are built on every call. UniqueIdProviderService and
			// TechnologyConnectorRegistryService also appear in the storage plugin's list as
			// separate instances. The two resolver services are not tied to any workflow id.
			return new Service[]
				   {
					   new AccountScanTaskExecutorService(),
					   new AccessControlListAnalysisTaskExecutorService(),

					   new ManageTaskExecutorService(),
					   new PrepareModificationTaskExecutorService(),
					   new ExecuteModificationTaskExecutorService(),
					   new StartModificationTaskExecutorService(),
					   new FinishModificationTaskExecutorService(),

					   new QueryScanTaskExecutorService(),
					   new ResourceScanTaskExecutorService(),
					   new ObjectTreeAnalysisTaskExecutorService(),
					   new SystemAnalysisTaskExecutorService(),
					   new SystemScanTaskExecutorService(),

					   new ReviewTaskExecutorService(),

					   new AccountReferenceResolverService(),
					   new NameToSidAccountReferenceTypeResolverService(),

					   new UniqueIdProviderService(),

					   new TechnologyConnectorRegistryService(),
					   new TechnologyLanguageStringResourceService()
				   };
		}

		/// <summary>
		/// The modification manager is reached under the name
		/// welvanix.modify.modificationPreparation, which does not match its interface name; look it
		/// up by this string.
		/// </summary>
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			// Each registration fetches the registration feature again. Because the steps run in
			// sequence, a failing lookup here stops every later name from being bound.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IUniqueIdBlockStorage>("welvanix.services.storage.uniqueIdBlock");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.configuration.ISystemStorage>("welvanix.technologies.systemStorage");
			
			// Most interfaces are written fully qualified because their namespaces are not
			// imported above.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
			              .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.documentation.IDocumentationWriteStorage>("welvanix.technologies.documentationWriteStorage");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.technology.ITechnologyStorage>("welvanix.technologies.technologyStorage");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.review.IReviewSystemStorage>("welvanix.technologies.reviewSystemStorage");

			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.modification.IModificationManager>("welvanix.modify.modificationPreparation");

			// The storage plugin registers this same name. The controller plugin, by contrast,
			// creates its own AnalyzerInformationRegistryService locally, so that name must stay
			// identical across the plugins that bind it.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.analysis.IAnalyzerInformationRegistry>("welvanix.technologies.analyzerInformationRegistry");
		}

		#endregion
	}
}
