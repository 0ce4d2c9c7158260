/*
 * Base for analyzers that work on a resource together with its child resources and their analysis
 * results, using a typed configuration. Each public method accepts the configuration as a plain
 * object and converts it to TAnalyzerConfigurationData by serializing it and deserializing the
 * result through the service manager's object serializer. It then calls the protected abstract
 * overload of the same name. Subclasses implement only the typed overloads: the bottom-up
 * analysis, a per-resource applicability check, and the minimum and maximum folder levels.
 */
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.serialization;
using welvanix.core.framework.services;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;


namespace welvanix.technologies.core.services.analysis
{
	public abstract class BottomUpObjectTreeAnalyzer<TAnalyzerConfigurationData> : welvanix.technologies.core.analyzers.AnalyzerService, welvanix.technologies.core.interfaces.analysis.IBottomUpObjectTreeAnalyzer, welvanix.technologies.core.interfaces.analysis.IObjectTreeAnalyzer, welvanix.technologies.core.interfaces.analysis.IAnalyzer
	{
		public welvanix.technologies.core.data.analyzer.AnalyzerResultData AnalyzeBottomUpResource(welvanix.core.framework.services.ServiceManager serviceManager, object analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData resource, welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData resourceAnalysisResult, welvanix.technologies.core.data.scanner.ResourceData[] childrenResources, welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData[] childrenAnalysisResults)
		{
			// The serializer is looked up twice, and the configuration is serialized and
			// deserialized again on every call. The subclass therefore receives a newly
			// deserialized TAnalyzerConfigurationData and never the caller's object, and it pays
			// that cost for every resource.
			return AnalyzeBottomUpResource(serviceManager, serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Serialize(analyzerConfiguration, true), true), resource, resourceAnalysisResult, childrenResources, childrenAnalysisResults);
		}
		/// <summary>
		/// Receives the resource and its own analysis result plus the child resources and their
		/// results, passed through unchanged from the public overload.
		/// </summary>
		protected abstract welvanix.technologies.core.data.analyzer.AnalyzerResultData AnalyzeBottomUpResource(welvanix.core.framework.services.ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData resource, welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData resourceAnalysisResult, welvanix.technologies.core.data.scanner.ResourceData[] childrenResources, welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData[] childrenAnalysisResults);

		public bool IsApplicable(welvanix.core.framework.services.ServiceManager serviceManager, object analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData resource)
		{
			// Uses the same conversion, after which the typed check decides whether this resource
			// is analyzed at all.
			return IsApplicable(serviceManager, serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Serialize(analyzerConfiguration, true), true), resource);
		}
		protected abstract bool IsApplicable(welvanix.core.framework.services.ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration, welvanix.technologies.core.data.scanner.ResourceData resource);

		public int GetMinFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, object analyzerConfiguration)
		{
			// The folder-level bounds take no resource, so they depend only on the converted
			// configuration.
			return GetMinFolderLevel(serviceManager, serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Serialize(analyzerConfiguration, true), true));
		}

		protected abstract int GetMinFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration);

		public int GetMaxFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, object analyzerConfiguration)
		{
			return GetMaxFolderLevel(serviceManager, serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Deserialize<TAnalyzerConfigurationData>(serviceManager.GetFeature<welvanix.core.framework.interfaces.serialization.IObjectSerializer>(true, false).Serialize(analyzerConfiguration, true), true));
		}

		protected abstract int GetMaxFolderLevel(welvanix.core.framework.services.ServiceManager serviceManager, TAnalyzerConfigurationData analyzerConfiguration);
	}
}
