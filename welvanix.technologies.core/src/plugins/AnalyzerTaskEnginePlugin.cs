/*
 * Task-engine plugin that gives the host its analyzer services and binds the storage interfaces
 * they use to remote feature ids. GetPluginServices returns new instances of the analyzer
 * registry, the account, system, ACL, object-tree and export analyzers, and an account cache.
 * RegisterExternalResources binds task, configuration, analysis result and account storage
 * interfaces through the RPC external-reference registration feature.
 */
using System.Collections.Generic;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.services;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.analyzers.resource;
using welvanix.technologies.core.analyzers.system;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services.analysis;

namespace welvanix.technologies.core.plugins
{
	public sealed class AnalyzerTaskEnginePlugin : Service, ITaskEnginePlugin
	{
		#region Properties

		/// <summary>
		/// A constant rank of zero, the same value the other plugins here return.
		/// </summary>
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
		/// A new array is built on each call, so every call yields new service instances. The
		/// services list passed in is not read.
		/// </summary>
		public Service[] GetPluginServices(List<IFeature> services)
		{
			return new Service[]
				   {
					   new AnalyzerRegistryService(),

					   new AccountCalculationResourceAnalyzerService(),

					   new AccountRelationSystemAnalyzerService(),

					   new UnresolvedAccountReferenceAnalyzerService(),
					   new OwnerAnalyzerService(),
					   new UnwantedAccountsAnalyzerService(),
					   new BrokenAccessControlListInheritanceAnalyzerService(),
					   new CreatorOwnerAnalyzerService(),
					   new RedundantAccountAccessRightAnalyzerService(),
					   new MinimumAccountAccessRightAnalyzerService(),
					   new DirectUserAccessRightAnalyzerService(),
					   new MovedObjectAnalyzerService(),

					   new ListAccessObjectTreeDirectChildrenOnlyAnalyzer(),

					   new ResourceExportSystemAnalyzerService(),
					   new ResourceExportResourceTreeAnalyzer(),

					   new AccountCacheService()
				   };
		}

		/// <summary>
		/// Looks up the registration feature again for each binding. Each binding pairs a storage
		/// interface with a string feature id.
		/// </summary>
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<ITaskAgentStorage>("welvanix.services.tasks.storage.taskAgent");
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<ITaskConfigurationStorage>("welvanix.services.tasks.storage.configuration");
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IAnalysisResultReadStorage>("welvanix.analyzer.analysisReadStorage");
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IAnalysisResultWriteStorage>("welvanix.analyzer.analysisWriteStorage");

			// IAccountStorage is bound twice, once under the cache id and once under the write id.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IAccountStorage>("welvanix.analyzer.accountCacheStorage");
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IAccountStorage>("welvanix.analyzer.accountWriteStorage");
		}

		#endregion
	}
}
