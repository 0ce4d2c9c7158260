/*
 * Storage-side plugin. While returning its services, it also registers serialized type codes for
 * modification data and binds task workflow names to workflow objects. GetPluginServices takes the
 * serialized type registry and the task workflow registry from the list it is given, so the
 * registrations happen as a side effect of gathering services. It then returns new id, connector,
 * maintenance, review, event handler, analyzer configuration and expression environment services.
 * RegisterExternalResources binds the unique-id block storage and the analyzer information
 * registry to remote feature ids.
 */
using System.Collections.Generic;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.core.framework.interfaces.uniqueIds;
using welvanix.core.framework.services;
using welvanix.core.framework.services.maintenance;
using welvanix.core.framework.services.uniqueIds;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.services;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services.analysis;
using welvanix.technologies.core.services.localization;
using welvanix.technologies.core.services.modification;
using welvanix.technologies.core.services.review;
using welvanix.technologies.core.services.scan;
using welvanix.technologies.core.tasks.analyzer;
using welvanix.technologies.core.tasks.review;
using welvanix.technologies.core.analyzers.acl;
using welvanix.technologies.core.tasks.modification;
using welvanix.technologies.core.tasks.scanner;
using welvanix.technologies.core.services.maintenance;

namespace welvanix.technologies.core.plugins
{
	public class CoreTechnologiesStoragePlugin : Service, IStoragePlugin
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

		#region IStoragePlugin

		public Service[] GetPluginServices(List<IFeature> services)
		{
			// Resolved once and reused for all four type registrations below.
			ISerializedTypeRegistry serializedTypeRegistry = services.GetService<ISerializedTypeRegistry>(true);

			// Each data type takes one code and its array type the next one, giving 200 to 203
			// here. Any new type registered elsewhere must avoid these codes.
			serializedTypeRegistry.RegisterSerializedType(200, typeof(ModifyActionParameterData));
			serializedTypeRegistry.RegisterSerializedType(201, typeof(ModifyActionParameterData[]));

			serializedTypeRegistry.RegisterSerializedType(202, typeof(ModifyObjectPropertyData));
			serializedTypeRegistry.RegisterSerializedType(203, typeof(ModifyObjectPropertyData[]));

			// Workflow names are plain strings that later lookups must match exactly. The workflow
			// registry is fetched again for each registration.
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.scanner.system", new SystemScanTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.scanner.query", new QueryScanTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.scanner.resource", new ResourceScanTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.scanner.account", new AccountScanTaskWorkflow());
			
			// Analyzer workflows under the welvanix.analyzer prefix: ACL, system and object tree.
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.analyzer.acl", new AccessControlListAnalysisTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow
				       ("welvanix.analyzer.system", new SystemAnalysisTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true)
					.RegisterTaskWorkflow("welvanix.analyzer.object", new ObjectTreeAnalysisTaskWorkflow());

			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.review", new ReviewTaskWorkflow());

			// Manage and the four modification stages (prepare, execute, start and finish) each
			// get their own workflow object.
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.manage", new ManageTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.modification.prepare", new PrepareModificationTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.modification.execute", new ExecuteModificationTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.modification.start", new StartModificationTaskWorkflow());
			services.GetService<ITaskWorkflowRegistry>(true).RegisterTaskWorkflow("welvanix.modification.finish", new FinishModificationTaskWorkflow());

			// New instances on every call. AccountReferenceUtilityService is also created by the
			// controller plugin, and each plugin gets its own instance.
			return new Service[]
				   {
					   new UniqueIdProviderService(),

					   new TechnologyConnectorRegistryService(),
					   new ModificationManagerService(),

					   new MaintenanceService(),

					   new BuiltinAccessRightCategoriesService(),
					   new BuiltinReviewSystemsService(),

					   new ScanUpdateTaskEventHandlerService(),
					   new AddScanPropertyNamesTaskEventHandlerService(),
					   new ResourceMaintenanceTaskService(),
					   new AnalysisMaintenanceTaskService(),
					   new AccountMaintenanceTaskService(),
					   new ModificationMaintenanceTaskService(),
					   new DocumentationMaintenanceTaskService(),

					   new AccessControlListAnalysisTaskEventHandlerService(),
					   new SystemAnalysisTaskEventHandlerService(),

					   new ModificationTaskEventHandlerService(),

					   new AccountReferenceUtilityService(),

					   new AnalyzerConfigurationHandlerRegistryService(),
					   new DirectUserAccessRightAnalyzerConfigurationHandlerService(),
					   new MinimumAccountAccessRightAnalyzerConfigurationHandlerService(),
					   new OwnerAnalyzerConfigurationHandlerService(),
					   new RedundantAccountAccessRightAnalyzerConfigurationHandlerService(),
					   new UnwantedAccountsAnalyzerConfigurationHandlerService(),

					   new AccountTaskPipelineExpressionEnvironmentService(),
					   new AccessRightTaskPipelineExpressionEnvironmentService(),
					   new ResourceTaskPipelineExpressionEnvironmentService(),
					   new SystemConfigurationTaskPipelineExpressionEnvironmentService(),
					   new ClaimTaskPipelineExpressionEnvironmentService(),
					   new LanguageStringTaskPipelineExpressionEnvironmentService()
				   };
		}

		/// <summary>
		/// As in the analyzer plugin, the registration feature is looked up once per binding.
		/// </summary>
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IUniqueIdBlockStorage>("welvanix.services.storage.uniqueIdBlock");

			// The fully qualified IAnalyzerInformationRegistry is the same interface that the
			// controller plugin injects and registers analyzer descriptions into.
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<welvanix.technologies.core.interfaces.analysis.IAnalyzerInformationRegistry>("welvanix.technologies.analyzerInformationRegistry");
		}

		#endregion
	}
}
