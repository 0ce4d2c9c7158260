/*
 * Maps analyzer ids to analyzer instances. At startup it creates a custom resource analyzer
 * service for each configuration in the information registry that has no instance yet, and
 * registers it with the service manager and in the map. An analyzer registered in code before
 * Startup therefore takes precedence over a configuration with the same id.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.services;
using welvanix.technologies.core.analyzers.resource;
using welvanix.technologies.core.interfaces.analysis;
using System.Collections.Concurrent;
using System.Linq;


namespace welvanix.technologies.core.services.analysis
{
	public sealed class AnalyzerRegistryService : welvanix.core.framework.services.Service, welvanix.technologies.core.interfaces.analysis.IAnalyzerRegistry, welvanix.core.framework.interfaces.services.IFeature
	{
		private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IAnalyzer> analyzers = new System.Collections.Concurrent.ConcurrentDictionary<string, IAnalyzer>();

		[welvanix.core.framework.attributes.InjectedService(welvanix.core.framework.constants.services.RunLevel.Startup)]
		private welvanix.technologies.core.interfaces.analysis.IAnalyzerInformationRegistry analyzerInformationRegistry;

		public void RegisterAnalyzer(string analyzerId, IAnalyzer analyzer)
		{
			// Overwrites any earlier analyzer with the same id.
			this.analyzers[analyzerId] = analyzer;
		}

		public TAnalyzer[] GetAnalyzers<TAnalyzer>(string[] analyzerIds) where TAnalyzer : welvanix.technologies.core.interfaces.analysis.IAnalyzer
		{
			// An unknown id throws KeyNotFoundException. An analyzer that is not a TAnalyzer is
			// left out without error, so the result can be shorter than the input.
			return analyzerIds.Select(analyzerId => this.analyzers[analyzerId]).OfType<TAnalyzer>().ToArray();
		}

		protected override void Startup()
		{
			base.Startup();

			// Passing null asks for every configuration, and this call also stamps the storage ids
			// onto them before they reach the new services.
			foreach (var analyzerConfiguration in analyzerInformationRegistry.GetAnalyzerConfigurations(null))
			{
				if (this.analyzers.ContainsKey(analyzerConfiguration.Information.AnalyzerId) == false)
				{
					var analyzerService = new CustomResourceAnalyzerService(analyzerConfiguration);
					base.ServiceManager.RegisterService(analyzerService, true);

					RegisterAnalyzer(analyzerConfiguration.Information.AnalyzerId, analyzerService);
				}
			}
		}
	}
}
