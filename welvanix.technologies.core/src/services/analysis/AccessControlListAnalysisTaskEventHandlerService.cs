/*
 * Deletes the stored results of an access control list analysis when its task fails, or when it is
 * deleted in task state 2 or 3. The task event handler base calls these overrides with the task
 * configuration and the typed parameter. Each deleting path logs a warning and then removes the
 * analysis named by parameter.AnalysisId through the injected result storage.
 */
#region Using Directives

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
    ///   <para>
    ///   Implements the task event handler service for system analysis tasks.
    /// </para>
    /// </summary>
    public sealed class AccessControlListAnalysisTaskEventHandlerService : TaskEventHandlerBaseService<AccessControlListAnalysisTaskParameter>
    {
        #region Private & Protected Fields

        /// <summary>
        /// Storage through which an analysis is removed. It is injected at the Startup run level.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private IAnalysisResultWriteStorage analysisResultStorage;

        #endregion

        #region Public Constants

        public override string TaskTypeId => "welvanix.analyzer.system";

        #endregion

        #region Protected Functions
        /// <summary>
        /// The base handling runs first. The analysis is then deleted, so results from a failed run
        /// are not left in storage.
        /// </summary>
        protected override void OnTaskFailed(TaskConfigurationData taskConfiguration, AccessControlListAnalysisTaskParameter parameter)
        {
            base.OnTaskFailed(taskConfiguration, parameter);
            LogWarning($"Analysis {parameter.AnalysisId} failed --> will be deleted.");
            analysisResultStorage.DeleteAnalysis(parameter.AnalysisId);
        }

        protected override void OnTaskDeleted(TaskConfigurationData taskConfiguration, AccessControlListAnalysisTaskParameter parameter, int taskState)
        {
            // Only task states 2 and 3 delete the analysis; in every other state the stored
            // results stay.
            if (taskState == 2 || taskState == 3)
            {
                LogWarning($"Analysis {parameter.AnalysisId} canceled --> will be deleted.");
                analysisResultStorage.DeleteAnalysis(parameter.AnalysisId);
            }
        }

        #endregion
    }
}
