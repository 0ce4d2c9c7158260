/*
 * Generic base for resource analyzers that implements the untyped IResourceAnalyzer members. Each
 * untyped member converts the configuration object to TAnalyzerConfiguration, casts the context
 * object to TAnalysisContext and forwards to a protected typed overload. Subclasses must provide
 * the resource query and the per-resource analysis. Initialization, the parent requirement,
 * read-only handling and finishing have defaults that do nothing or return default values. Because
 * each untyped member casts its context argument, callers must pass back the object produced by
 * initialization, or at least one of type TAnalysisContext, or the cast throws.
 */
using welvanix.technologies.core.constants;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.core.framework.attributes;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.services;
using welvanix.core.framework.constants.services;
using System;
using System.Collections.Generic;

namespace welvanix.technologies.core.analyzers.resource
{
    public abstract class ResourceAnalyzerService<TAnalyzerConfiguration, TAnalysisContext> : AnalyzerService, IResourceAnalyzer
    {
        public abstract int AnalyzerOrder { get; }


        /// <summary>
        /// The default returns default(TAnalysisContext), which is null for reference types, so
        /// subclasses that need state must override this.
        /// </summary>
        protected virtual TAnalysisContext InitializeResourceAnalysis(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration)
        {
            return default(TAnalysisContext);
        }


        protected virtual bool IsParentResourceRequired(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext)
        {
            return false;
        }


        protected abstract welvanix.core.framework.data.query.QueryData GetResourceQuery(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext);



        protected abstract ResourceAnalysisResultData[] AnalyzeResource(SystemAnalysisTaskResult result, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, ResourceData parentResource, ResourceData resource);


        protected virtual void HandleReadOnlyObject(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, AnalyzerResultData analyzerResult, ResourceData resource)
        {
        }


        protected virtual void FinishResourceAnalysis(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext)
        {
        }


        /// <summary>
        /// Uses AnalyzerId as the dictionary key and returns null when that key is absent;
        /// subclasses can add fallbacks when this returns null.
        /// </summary>
        public virtual Object GetResourceAnalyzerConfiguration(SystemAnalysisTaskParameter parameter, Dictionary<String, Object> analyzerConfiguration)
        {
            return analyzerConfiguration.TryGetValue(this.AnalyzerId, out var analyzerConfig) ? analyzerConfig : null;
        }



        /// <summary>
        /// The argument is converted to TAnalyzerConfiguration before the call, so overload
        /// resolution picks the protected typed overload rather than recursing into this one. The
        /// typed context is returned boxed as Object.
        /// </summary>
        public Object InitializeResourceAnalysis(SystemAnalysisTaskParameter parameter, Object analyzerConfiguration)
        {
            return this.InitializeResourceAnalysis(parameter, this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration));
        }


        public bool IsParentResourceRequired(Object analyzerConfiguration, Object analysisContext)
        {
            // A context that is not a TAnalysisContext makes this cast throw, and null cannot be
            // unboxed when TAnalysisContext is a value type.
            return this.IsParentResourceRequired(this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext);
        }


        public QueryData GetResourceQuery(Object analyzerConfiguration, Object analysisContext)
        {
            return this.GetResourceQuery(this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext);
        }



        /// <summary>
        /// Returning null means no status text is reported; the resource and result counts are
        /// available to overrides.
        /// </summary>
        public virtual LanguageStringData GetStatus(ServiceManager serviceManager, Int32 analyzerResourceCount, Int32 analyzerResultCount)
        {
            return null;
        }



        public welvanix.technologies.core.data.analyzer.ResourceAnalysisResultData[] AnalyzeResource(welvanix.technologies.core.data.analyzer.SystemAnalysisTaskResult result, object analyzerConfiguration, object analysisContext, welvanix.technologies.core.data.scanner.ResourceData parentResource, welvanix.technologies.core.data.scanner.ResourceData resource)
        {
            // Same forwarding pattern as the other untyped members: the configuration is converted
            // and the context cast, while the resources and the task result pass through
            // unchanged.
            return this.AnalyzeResource(result, this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext, parentResource, resource);
        }


        public void HandleReadOnlyObject(object analyzerConfiguration, object analysisContext, AnalyzerResultData analyzerResult, ResourceData resource)
        {
            this.HandleReadOnlyObject(this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext, analyzerResult, resource);
        }


        public void FinishResourceAnalysis(object analyzerConfiguration, object analysisContext)
        {
            this.FinishResourceAnalysis(this.ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext);
        }


        /// <summary>
        /// Copies seven identity fields (scan, entry point, parent, resource, technology, claim and
        /// URI) from the resource onto the result. It mutates the result in place and returns the
        /// same instance, which fits the Func&lt;ResourceData, ResourceAnalysisResultData,
        /// ResourceAnalysisResultData&gt; shape that a processor can call.
        /// </summary>
        protected ResourceAnalysisResultData ApplyResourceToResult(ResourceData resource, ResourceAnalysisResultData result)
        {
            result.ScanId = resource.ScanId;
            result.SystemEntryPointId = resource.SystemEntryPointId;
            result.ParentResourceId = resource.ParentResourceId;
            result.ResourceId = resource.ResourceId;
            result.TechnologyId = resource.TechnologyId;
            result.ClaimId = resource.ClaimId;
            result.Uri = resource.Uri;

            return result;
        }
    }
}
