/*
 * Adds a batch of modify actions to a modification. If the preceding task result carries no
 * modification, a new manual modification is created first. The modification id passes from the
 * previous result into the new one, so repeated runs of this task keep adding to the same
 * modification.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.interfaces.modification;
using System;
using System.Threading;

namespace welvanix.technologies.core.tasks.modification
{
    /// <summary>
    /// Adds modify actions to a modification.
    /// </summary>
    public sealed class ManageTaskExecutorService : TaskExecutorService<welvanix.technologies.core.data.modification.ManageTaskParameter, welvanix.technologies.core.data.modification.ManageTaskResult>
    {
        /// <summary>
        /// The injected current service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.environment.ICurrentTime currentTime = default;

        /// <summary>
        /// The injected modification storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationStorage modificationStorage = default;

        /// <inheritdoc/>
        public override string TaskTypeId { get => "welvanix.manage"; }

        /// <inheritdoc/>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, welvanix.technologies.core.data.modification.ManageTaskParameter parameter, welvanix.technologies.core.data.modification.ManageTaskResult previousValue, TaskResultData result, welvanix.technologies.core.data.modification.ManageTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            // A missing previous result leads to a new modification with empty scan and analysis
            // id lists and the current UTC time. Otherwise the earlier id is reused. In both cases
            // the id lands in resultValue for the next task.
            resultValue.ModificationId = previousValue?.ModificationId ?? modificationStorage.CreateModification(parameter.UserId, 258 /* manual modification */, parameter.PipelineId, Array.Empty<int>(), Array.Empty<int>(), currentTime.GetCurrentUtcTime());

            foreach (var action in parameter.Actions)
            {
                // Guid.Empty marks an action that has no id yet, and an action that already has an
                // id keeps it. The action objects are changed in place, so the array handed to
                // AddModifyActions below carries the new ids.
                if (action.ModifyActionId.Equals(Guid.Empty))
                {
                    action.ModifyActionId = Guid.NewGuid();
                }
            }

            /* add actions to the modification */
            modificationStorage.AddModifyActions(resultValue.ModificationId, parameter.Actions);
        }
    }
}
