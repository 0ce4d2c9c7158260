/*
 * Adapts the untyped IAccountAnalyzer calls to typed protected overloads that subclasses
 * implement. Each public method converts the configuration object with
 * ConvertAnalyzerConfiguration, casts the context object to TAnalysisContext and forwards the
 * call. The object returned by InitializeAccountAnalysis is the one the later calls expect as
 * analysisContext, because every one of them casts it back to TAnalysisContext. Subclasses must
 * supply the query and the per-account analysis, while initialization, well-known-account handling
 * and finishing are optional hooks.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.data.query;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.technologies.core.analyzers.account
{
    public abstract class AccountAnalyzerService<TAnalyzerConfiguration, TAnalysisContext> : AnalyzerService, IAccountAnalyzer where TAnalysisContext : IDisposable
    {
        #region Properties
        public abstract int AnalyzerOrder { get; }
        #endregion

        #region Public methods
        public virtual object GetAccountAnalyzerConfiguration(SystemAnalysisTaskParameter parameter, Dictionary<string, object> analyzerConfiguration)
        {
            // The configuration is looked up under this analyzer's AnalyzerId, so a dictionary
            // without that key yields null; parameter is not used here.
            return analyzerConfiguration.TryGetValue(AnalyzerId, out object accountQueryConfiguration) ? accountQueryConfiguration : null;
        }

        public object InitializeAccountAnalysis(SystemAnalysisTaskParameter parameter, object analyzerConfiguration)
        {
            // The typed overload's result is returned as object, and the caller passes it back
            // unchanged as analysisContext to the methods below.
            return InitializeAccountAnalysis(parameter, ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration));
        }

        public QueryData GetAccountQuery(object analyzerConfiguration, object analysisContext)
        {
            // The direct cast throws InvalidCastException if the context object is not a
            // TAnalysisContext.
            return GetAccountQuery(ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext);
        }

        public AnalyzerResultData AnalyzeAccount(SystemAnalysisTaskResult result, object analyzerConfiguration, object analysisContext, AccountData account)
        {
            return AnalyzeAccount(result, ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext, account);
        }

        public void HandleWellKnownAccount(object analyzerConfiguration, object analysisContext, AnalyzerResultData analyzerResult, AccountData account)
        {
            HandleWellKnownAccount(ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext, analyzerResult, account);
        }

        public void FinishAccountAnalysis(object analyzerConfiguration, object analysisContext)
        {
            FinishAccountAnalysis(ConvertAnalyzerConfiguration<TAnalyzerConfiguration>(analyzerConfiguration), (TAnalysisContext)analysisContext);
        }
        #endregion

        #region Protected methods
        protected abstract QueryData GetAccountQuery(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext);

        protected abstract AnalyzerResultData AnalyzeAccount(SystemAnalysisTaskResult result, TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, AccountData account);

        /// <summary>
        /// Returns default(TAnalysisContext), which is null for reference types, so subclasses
        /// whose query or analysis reads the context must override this.
        /// </summary>
        protected virtual TAnalysisContext InitializeAccountAnalysis(SystemAnalysisTaskParameter parameter, TAnalyzerConfiguration analyzerConfiguration)
        {
            return default(TAnalysisContext);
        }

        /// <summary>
        /// Does nothing unless overridden.
        /// </summary>
        protected virtual void HandleWellKnownAccount(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext, AnalyzerResultData analyzerResult, AccountData account)
        {
        }

        /// <summary>
        /// Does nothing unless overridden.
        /// </summary>
        protected virtual void FinishAccountAnalysis(TAnalyzerConfiguration analyzerConfiguration, TAnalysisContext analysisContext)
        {
        }
        #endregion
    }
}
