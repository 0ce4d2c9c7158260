/*
 * Controller-side plugin that publishes analyzer descriptions. GetPluginServices creates a new
 * analyzer information registry, seeds it with four ids that carry null information data, and
 * returns it together with an account reference utility and the plugin itself. The Load override
 * works on the injected registry field, not on that local instance. It registers ten analyzers,
 * each with an AnalyzerInformationData that holds its id, IsInternal set to false and localized
 * name and description codes. RegisterExternalResources binds the analyzer storage interface to
 * its remote feature id.
 */
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.plugins;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.services.accounts;
using welvanix.technologies.core.services.analysis;

namespace welvanix.technologies.core.plugins
{
	public sealed class CoreTechnologyControllerPlugin : Service, IControllerPlugin
	{
		#region Fields

		/// <summary>
		/// Filled by injection at RunLevel.Load and read only in Load. It starts as null, so
		/// reading it before injection would throw.
		/// </summary>
		[InjectedService(RunLevel.Load)]
		private IAnalyzerInformationRegistry analyzerInformationRegistry = null;

		#endregion

		#region Properties

		public int InitializationRank
		{
			get
			{
				return 0;
			}
		}

		#endregion

		#region IControllerPlugin

		public Service[] GetPluginServices(List<IFeature> services)
		{
			// This local variable shadows the injected field, so the four registrations below go
			// to this new instance only.
			AnalyzerInformationRegistryService analyzerInformationRegistry = new AnalyzerInformationRegistryService();

			// These ids get null information data, unlike the ids registered in Load, which get
			// full AnalyzerInformationData.
			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.account", null);
			analyzerInformationRegistry.RegisterAnalyzer("ad.accountRelation", null);
			analyzerInformationRegistry.RegisterAnalyzer("all.exportSystem.scan", null);
			analyzerInformationRegistry.RegisterAnalyzer("all.exportObject.scan", null);

			// The plugin returns itself among the services, next to the new registry and a utility
			// service.
			return new Service[]
				   {
					   analyzerInformationRegistry,
					   new AccountReferenceUtilityService(),
					   this
				   };
		}

		/// <summary>
		/// Binds IAnalyzerStorage to its remote feature id through the same registration feature
		/// the other plugins use.
		/// </summary>
		public void RegisterExternalResources(ServiceManager serviceManager)
		{
			serviceManager.GetFeature<IRpcExternalReferenceRegistration>(true)
						  .RegisterExternalFeatureReference<IAnalyzerStorage>("welvanix.technologies.analyzerStorage");
		}

		#endregion

		#region Service

		/// <summary>
		/// base.Load runs first, then each analyzer is registered under a key that AnalyzerId
		/// repeats. Keep the key and AnalyzerId equal when adding or renaming an analyzer.
		/// </summary>
		protected override void Load()
		{
			base.Load();

			// Name and description codes come in pairs of n and n+1. Here the name is 100 and the
			// description is 101, and every entry below follows the same pairing.
			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.creatorOwner",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.creatorOwner",
															 IsInternal = false,

															 Name = 100.ToLanguageString(),
															 Description = 101.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.ownerAccountReference",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.ownerAccountReference",
															 IsInternal = false,

															 Name = 103.ToLanguageString(),
															 Description = 104.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.unresolvedAccountReference",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.unresolvedAccountReference",
															 IsInternal = false,

															 Name = 112.ToLanguageString(),
															 Description = 113.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.unwantedAccountReference",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.unwantedAccountReference",
															 IsInternal = false,

															 Name = 6020.ToLanguageString(),
															 Description = 6021.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.brokenAclInheritance",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.brokenAclInheritance",
															 IsInternal = false,

															 Name = 6030.ToLanguageString(),
															 Description = 6031.ToLanguageString()
														 });

			// This analyzer uses an fs prefix instead of welvanix.analyzer.all, and the task engine
			// service for it must register the same id.
			analyzerInformationRegistry.RegisterAnalyzer("fs.listAccess.directChildrenOnly",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "fs.listAccess.directChildrenOnly",
															 IsInternal = false,

															 Name = 6204.ToLanguageString(),
															 Description = 6205.ToLanguageString()
														 });

			// The remaining four entries repeat the same shape with their own code pairs: 106 and
			// 107, 6040 and 6041, 6050 and 6051, 6060 and 6061.
			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.redundantAccountAccessRight",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.redundantAccountAccessRight",
															 IsInternal = false,

															 Name = 106.ToLanguageString(),
															 Description = 107.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.minimumAccountAccessRight",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.minimumAccountAccessRight",
															 IsInternal = false,

															 Name = 6040.ToLanguageString(),
															 Description = 6041.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.directUserAccessRight",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.directUserAccessRight",
															 IsInternal = false,

															 Name = 6050.ToLanguageString(),
															 Description = 6051.ToLanguageString()
														 });

			analyzerInformationRegistry.RegisterAnalyzer("welvanix.analyzer.all.movedObject",
														 new AnalyzerInformationData()
														 {
															 AnalyzerId = "welvanix.analyzer.all.movedObject",
															 IsInternal = false,

															 Name = 6060.ToLanguageString(),
															 Description = 6061.ToLanguageString()
														 });
		}

		#endregion
	}
}
