/*
 * Keeps two concurrent maps keyed by analyzer id, one of display information and one of resource
 * analyzer configurations, and serves both to local callers and over RPC. Analyzers registered in
 * code get a placeholder configuration with empty arrays. Load reads JSON configuration files that
 * add new ids or replace entries with the same id. A zero risk category is filled from application
 * configuration, but only once that configuration has been injected, so Load re-checks every entry
 * registered before it. GetAnalyzerConfigurations stamps each configuration it returns with the
 * numeric id held by analyzer storage.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.configuration;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.communication;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;
using System;
using System.Collections.Concurrent;
using System.Linq;


namespace welvanix.technologies.core.services.analysis
{
	public sealed class AnalyzerInformationRegistryService : welvanix.core.framework.services.Service, welvanix.technologies.core.interfaces.analysis.IAnalyzerInformationRegistry, welvanix.core.framework.interfaces.services.IFeature
	{
		/// <summary>
		/// Maps analyzer id to configuration. For code-registered analyzers the Information inside
		/// is a separate copy of the object kept in information; for file-loaded ones it is the
		/// same object.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ResourceAnalyzerConfigurationData> configurations = new System.Collections.Concurrent.ConcurrentDictionary<string, ResourceAnalyzerConfigurationData>();

		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, AnalyzerInformationData> information = new System.Collections.Concurrent.ConcurrentDictionary<string, welvanix.technologies.core.data.analyzer.AnalyzerInformationData>();

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Startup)]
		private welvanix.technologies.core.interfaces.analysis.IAnalyzerStorage analyzerStorage;

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		private welvanix.core.framework.interfaces.configuration.IApplicationConfiguration applicationConfiguration;

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		private welvanix.core.framework.interfaces.environment.IApplicationPath applicationPath;

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		private welvanix.core.framework.interfaces.io.IFileSystem fileSystem;

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Load)]
		private welvanix.core.framework.interfaces.communication.IRpcFeatureRegistration rpcFeatureRegistration;

		public void RegisterAnalyzer(string analyzerId, AnalyzerInformationData analyzerInformation)
		{
			// A null argument is replaced by an internal entry named after the id with an empty
			// description, so both maps hold a non-null value for every registered id.
			analyzerInformation = analyzerInformation ?? new AnalyzerInformationData
										{
											AnalyzerId = analyzerId,
											IsInternal = true,
											Name = analyzerId.ToLanguageString(),
											Description = string.Empty.ToLanguageString()
										};
			// Before the application configuration is injected this call does nothing; Load
			// repeats the check for every entry.
			this.checkAnalyzerRiskCategory(analyzerInformation);

			this.information[analyzerId] = analyzerInformation;
			// The information fields are copied into a new object rather than shared, which is why
			// Load checks both maps. The empty technology, object type and test arrays would be
			// rejected by the file validation in Load.
			this.configurations[analyzerId] = new ResourceAnalyzerConfigurationData
			{
				InputDataType = welvanix.technologies.core.constants.AnalyzerInputDataTypes.Resources,
				TechnologyIds = System.Array.Empty<int>(),
				ObjectTypes = System.Array.Empty<int>(),
				ResourcePropertyNames = System.Array.Empty<string>(),
				Information = new welvanix.technologies.core.data.analyzer.AnalyzerInformationData
				{
					AnalyzerId = analyzerId,
					IsInternal = analyzerInformation.IsInternal,
					Name = analyzerInformation.Name,
					Description = analyzerInformation.Description,
					RiskCategory = analyzerInformation.RiskCategory
				},
				ConfigurationParameterDefinitions = System.Array.Empty<welvanix.technologies.core.data.configuration.ParameterDefinitionData>(),
				ConfigurationParameterGroupDefinitions = System.Array.Empty<welvanix.technologies.core.data.configuration.ParameterGroupDefinitionData>(),
				Tests = System.Array.Empty<ResourceAnalyzerTestConfigurationData>()
			};
		}

		public AnalyzerInformationData GetAnalyzerInformation(string analyzerId)
		{
			// An unknown id gives null instead of throwing.
			this.information.TryGetValue(analyzerId, out var analyzerInformationData);
			return analyzerInformationData;
		}

		public AnalyzerInformationData[] GetAnalyzersInformation(string[] analyzerIds = null)
		{
			// A null list returns every registered entry. An id that was never registered makes
			// the indexer throw KeyNotFoundException.
			return (analyzerIds ?? this.information.Keys).Select(analyzerId => this.information[analyzerId]).ToArray();
		}

		public ResourceAnalyzerConfigurationData[] GetAnalyzerConfigurations(string[] analyzerIds = null)
		{
			var configs = (analyzerIds ?? this.configurations.Keys).Select(analyzerId => this.configurations[analyzerId]).ToArray();
			// The ids are re-read from the configurations, so the storage lookup covers exactly
			// the set being returned, which is all keys when no list was given.
			analyzerIds = configs.Select(ac => ac.Information.AnalyzerId).ToArray();

			var dbIds = analyzerStorage.GetAnalyzerIds(analyzerIds);
			// Id is set on the stored configuration objects themselves, so later callers see it
			// too. File-loaded configurations have it reset to 0 and get it filled here.
			foreach (var config in configs)
				config.Id = dbIds[config.Information.AnalyzerId];

			return configs;
		}

		protected override void Load()
		{
			base.Load();

			// Entries registered through RegisterAnalyzer before the configuration was available
			// may still have risk category 0 at this point.
			foreach (var information in information.Values)
			{
				checkAnalyzerRiskCategory(information);
			}
			foreach (var configuration in configurations.Values)
			{
				checkAnalyzerRiskCategory(configuration.Information);
			}

			// The installation folder is read before the machine folder, and each later assignment
			// overwrites. A machine-level file therefore replaces an installation-level file or a
			// code registration that has the same analyzer id. Missing folders are skipped.
			var resourcePaths = new[] { System.IO.Path.Combine(applicationPath.InstallationConfigurationPath, "analyzers"), System.IO.Path.Combine(applicationPath.MachineConfigurationPath, "analyzers") };
			foreach (var resourcePath in resourcePaths)
			{
				if (this.fileSystem.DirectoryExists(resourcePath))
				{
					foreach (var filename in this.fileSystem.GetFiles(resourcePath, "*.json", System.IO.SearchOption.AllDirectories))
					{
						var analyzerConfiguration = this.fileSystem.ReadJsonFile<ResourceAnalyzerConfigurationData>(base.ServiceManager, filename, false);
						// A file is dropped with a warning if it did not parse or lacks technology
						// ids, object types, information, an analyzer id or at least one test.
						if (analyzerConfiguration == null || analyzerConfiguration.TechnologyIds == null || analyzerConfiguration.TechnologyIds.Length == 0 ||
							analyzerConfiguration.ObjectTypes == null || analyzerConfiguration.ObjectTypes.Length == 0 ||
							analyzerConfiguration.Information == null || analyzerConfiguration.Information.AnalyzerId == null || analyzerConfiguration.Tests == null || analyzerConfiguration.Tests.Length == 0)
						{
							base.LogWarning("Invalid/incomplete data in analyzer configuration file " + filename + ". Skipping configuration!");
							continue;
						}

						analyzerConfiguration.Id = 0;
						configurations[analyzerConfiguration.Information.AnalyzerId] = analyzerConfiguration;
						// Here the information map and the configuration share one object, so the
						// risk category set on the next line shows in both.
						this.information[analyzerConfiguration.Information.AnalyzerId] = analyzerConfiguration.Information;
						this.checkAnalyzerRiskCategory(analyzerConfiguration.Information);
					}
				}
			}

			// Registered only after all files are loaded, so RPC callers see the complete
			// registry.
			rpcFeatureRegistration.RegisterRpcFeature("welvanix.technologies.analyzerInformationRegistry", () => this, true, false);
		}

		private void checkAnalyzerRiskCategory(AnalyzerInformationData analyzerInformation)
		{
			if (applicationConfiguration == null)
				return;
			// Zero means unset. Dots in the id become underscores, so all.exportObject.scan reads
			// analyzer.riskCategory.all_exportObject_scan, with 100 when that key is absent.
			if (analyzerInformation.RiskCategory == 0)
				analyzerInformation.RiskCategory = applicationConfiguration.GetValue("analyzer.riskCategory." + analyzerInformation.AnalyzerId.Replace(".", "_"), 100);
		}
	}
}
