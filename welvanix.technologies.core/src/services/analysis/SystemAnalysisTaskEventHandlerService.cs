/*
 * Prepares the per-step analyzer configurations of a system analysis before its task executes. It
 * also deletes the stored results when the task fails, or when it is deleted in state 2 or 3.
 * Before execution, each step key in the parameter's AnalyzerConfiguration is looked up in the
 * handler registry. A step with a registered handler has its value replaced by the handler's
 * prepared form; a step without one keeps its stored value. The parameter is written back to the
 * task configuration only when at least one step was replaced.
 */
#region Using Directives

using System.Linq;

using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks;
using welvanix.technologies.core.data.analyzer;
using welvanix.technologies.core.interfaces.analysis;

#endregion

namespace welvanix.technologies.core.services.analysis
{
    /// <summary>
    /// <para>
    /// Implements the task event handler service for system analysis tasks.
    /// </para>
    /// </summary>
    public sealed class SystemAnalysisTaskEventHandlerService : TaskEventHandlerBaseService<SystemAnalysisTaskParameter>
    {
        #region Private & Protected Fields

        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisResultStorage;

        /// <summary>
        /// Looks up, by step key, the handler that converts a stored step configuration into its
        /// prepared form.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalyzerConfigurationHandlerRegistry analyzerConfigurationHandlerRegistry;

        #endregion

        #region Public Constants

        public override string TaskTypeId => "welvanix.analyzer.system";

        #endregion

        #region Protected Functions

        protected override void OnTaskExecuting(TaskConfigurationData taskConfiguration, SystemAnalysisTaskParameter parameter)
        {
            base.OnTaskExecuting(taskConfiguration, parameter);
            var updatedConfiguration = false;
            // ToArray takes a snapshot of the entries, so the loop does not enumerate the
            // collection that it writes into.
            foreach (var step in parameter.AnalyzerConfiguration.ToArray())
            {
                var handler = analyzerConfigurationHandlerRegistry.GetAnalyzerConfigurationHandler(step.Key);
                if (handler != null)
                {
                    parameter.AnalyzerConfiguration[step.Key] = handler.PrepareAnalyzerConfiguration(step.Value);
                    updatedConfiguration = true;
                }
            }

            // If no step key has a registered handler, the task configuration's parameter is left
            // untouched.
            if (updatedConfiguration)
            {
                taskConfiguration.Parameter = parameter;
            }
        }

        /// <summary>
        /// The base handling runs first, and the analysis is deleted afterwards.
        /// </summary>
        protected override void OnTaskFailed(TaskConfigurationData taskConfiguration, SystemAnalysisTaskParameter parameter)
        {
            base.OnTaskFailed(taskConfiguration, parameter);
            LogWarning($"Analysis {parameter.AnalysisId} failed --> will be deleted.");
            analysisResultStorage.DeleteAnalysis(parameter.AnalysisId);
        }

        protected override void OnTaskDeleted(TaskConfigurationData taskConfiguration, SystemAnalysisTaskParameter parameter, int taskState)
        {
            // The base deletion handling runs for every state; only states 2 and 3 also remove the
            // stored analysis.
            base.OnTaskDeleted(taskConfiguration, parameter, taskState);
            if (taskState == 2 || taskState == 3)
            {
                LogWarning($"Analysis {parameter.AnalysisId} canceled --> will be deleted.");
                analysisResultStorage.DeleteAnalysis(parameter.AnalysisId);
            }
        }

        #endregion
    }
}
