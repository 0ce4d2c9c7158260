/*
 * A resource analyzer whose behaviour comes entirely from the ResourceAnalyzerConfigurationData
 * given to its constructor. That object supplies the analyzer id, whether a parent resource is
 * needed, the resource query and the rules passed on each analysis call.
 * GetResourceAnalyzerConfiguration looks up settings under the analyzer's own id first and then
 * under two shared keys. InitializeResourceAnalysis creates a context that wraps a
 * ResourceAnalyzerProcessor, and every AnalyzeResource call reads the processor from that context.
 * The context therefore has to exist before resources are analyzed.
 */
using Microsoft.CSharp.RuntimeBinder;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces.analysis;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.analyzers.resource
{
    [MultipleServiceInstances]
    public sealed class CustomResourceAnalyzerService : ResourceAnalyzerService<CustomResourceAnalyzerConfigurationData, CustomResourceAnalyzerContextData>
    {
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerInformationRegistry analyzerInformationRegistry;



        public CustomResourceAnalyzerService(ResourceAnalyzerConfigurationData resourceAnalyzer)
        {
            ResourceAnalyzer = resourceAnalyzer;
        }


        private ResourceAnalyzerConfigurationData ResourceAnalyzer { get; }

        /// <summary>
        /// Returns an empty string when the constructor received null, so the base lookup then uses
        /// that empty id as its key.
        /// </summary>
        public override string AnalyzerId { get => ResourceAnalyzer?.Information.AnalyzerId ?? string.Empty; }
        public override int AnalyzerOrder { get => 10; }



        public override Object GetResourceAnalyzerConfiguration(SystemAnalysisTaskParameter parameter, Dictionary<String, Object> analyzerConfiguration)
        {
            var resourceAnalyzerConfig = base.GetResourceAnalyzerConfiguration(parameter, analyzerConfiguration);

            // The lookup order is the analyzer's own id key, then the shared
            // customResourceAnalyzers key, then the account key, and the first non-null value
            // wins. A key that exists but holds null also falls through, because TryGetValue
            // leaves null in the out variable.
            if (resourceAnalyzerConfig is null)
            {
                analyzerConfiguration.TryGetValue("welvanix.analyzer.all.customResourceAnalyzers", out resourceAnalyzerConfig);

                if (resourceAnalyzerConfig is null)
                {
                    analyzerConfiguration.TryGetValue("welvanix.analyzer.all.account", out resourceAnalyzerConfig);
                }
            }

            return resourceAnalyzerConfig;
        }


        protected override CustomResourceAnalyzerContextData InitializeResourceAnalysis(SystemAnalysisTaskParameter parameter, CustomResourceAnalyzerConfigurationData analyzerConfiguration)
        {
            // The method group is bound to ApplyResourceToResult so the processor can copy the
            // scan and resource identity fields onto each result it produces.
            Func<ResourceData, ResourceAnalysisResultData, ResourceAnalysisResultData> resourceResultProcessor = this.ApplyResourceToResult;

            // The processor receives this analysis's scan and analysis ids plus the rule list from
            // the typed configuration, so a new processor is built for each analysis run.
            return new CustomResourceAnalyzerContextData()
            {
                ResourceAnalyzerProcessor = new ResourceAnalyzerProcessor(ServiceManager, parameter.ScanId, parameter.AnalysisId, resourceResultProcessor, analyzerConfiguration.ResourceAnalyzerConfigurations),
            };
        }


        /// <summary>
        /// Both arguments are ignored, so the answer depends only on the configuration supplied at
        /// construction.
        /// </summary>
        protected override bool IsParentResourceRequired(CustomResourceAnalyzerConfigurationData analyzerConfiguration, CustomResourceAnalyzerContextData analysisContext)
        {
            return ResourceAnalyzer.ParentResourceRequired;
        }


        protected override welvanix.core.framework.data.query.QueryData GetResourceQuery(CustomResourceAnalyzerConfigurationData analyzerConfiguration, CustomResourceAnalyzerContextData analysisContext)
        {
            var query = ResourceAnalyzer.ResourceQuery;

            // An explicit query in the configuration takes precedence; otherwise a query is built
            // that selects resources by the configured object types.
            if (query is null)
            {
                query = new welvanix.core.framework.data.query.QueryData();
                query.Operation = welvanix.core.framework.data.query.QueryData.ObjectTypeOperation;
                query.ObjectTypes = ResourceAnalyzer.ObjectTypes;
            }

            return query;
        }


        protected override ResourceAnalysisResultData[] AnalyzeResource(SystemAnalysisTaskResult result, CustomResourceAnalyzerConfigurationData analyzerConfiguration, CustomResourceAnalyzerContextData analysisContext, ResourceData parentResource, ResourceData resource)
        {
            // The context must be the one built by InitializeResourceAnalysis, since its processor
            // does the work; the constructor configuration is passed as the rule set.
            return analysisContext.ResourceAnalyzerProcessor.AnalyzeResource(parentResource, resource, ResourceAnalyzer);
        }
    }
}
