using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.tasks;
using welvanix.technologies.core.analyzers;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;

namespace welvanix.technologies.core.services.analysis
{
    /// <summary>
    /// Abstract base class for implementing a system analyzer service.
    /// </summary>
    /// <typeparam name="TAnalyzerConfiguration">The type of the analyzer configuration.</typeparam>
    public abstract class SystemAnalyzerService<TAnalyzerConfiguration> : AnalyzerService, ISystemAnalyzer
    {
        /// <summary>
        /// The service instance for accessing task pipeline storage.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        protected ITaskPipelineStorage taskPipelineStorage = null;

        /// <summary>
        /// Starts the system analysis process.
        /// </summary>
        /// <param name="parameter">The parameter for the system analysis task.</param>
        /// <param name="result">The result of the system analysis task.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="isCanceled">A function to check if the analysis is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save the analyzer result.</param>
        protected abstract void StartAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, TAnalyzerConfiguration analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult);

        /// <summary>
        /// Finishes the system analysis process.
        /// </summary>
        /// <param name="parameter">The parameter for the system analysis task.</param>
        /// <param name="result">The result of the system analysis task.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="isCanceled">A function to check if the analysis is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save the analyzer result.</param>
        protected abstract void FinishAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, TAnalyzerConfiguration analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult);

        /// <summary>
        /// Starts the system analysis process.
        /// </summary>
        /// <param name="parameter">The parameter for the system analysis task.</param>
        /// <param name="result">The result of the system analysis task.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="isCanceled">A function to check if the analysis is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save the analyzer result.</param>
        public void StartAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, object analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
        {
            // The untyped configuration is converted to TAnalyzerConfiguration by serializing it
            // and deserializing the result, so any object with matching member names is accepted.
            // Members the target type lacks are not carried over. A fresh instance reaches the
            // typed overload, whatever type the caller passed.
            StartAnalysis(parameter, result, this.objectSerializer.Deserialize<TAnalyzerConfiguration>(this.objectSerializer.Serialize(analyzerConfiguration)), isCanceled, saveResourceAnalysisResult);
        }

        /// <summary>
        /// Finishes the system analysis process.
        /// </summary>
        /// <param name="parameter">The parameter for the system analysis task.</param>
        /// <param name="result">The result of the system analysis task.</param>
        /// <param name="analyzerConfiguration">The analyzer configuration.</param>
        /// <param name="isCanceled">A function to check if the analysis is canceled.</param>
        /// <param name="saveResourceAnalysisResult">An action to save the analyzer result.</param>
        public void FinishAnalysis(SystemAnalysisTaskParameter parameter, SystemAnalysisTaskResult result, object analyzerConfiguration, Func<bool> isCanceled, Action<ResourceAnalysisResultData> saveResourceAnalysisResult)
        {
            // This does the same serialize-then-deserialize conversion as StartAnalysis, so both
            // phases see equally shaped configuration. Each phase gets its own instance, so
            // changes made by StartAnalysis to its copy do not reach this call.
            FinishAnalysis(parameter, result, this.objectSerializer.Deserialize<TAnalyzerConfiguration>(this.objectSerializer.Serialize(analyzerConfiguration)), isCanceled, saveResourceAnalysisResult);
        }
    }
}
