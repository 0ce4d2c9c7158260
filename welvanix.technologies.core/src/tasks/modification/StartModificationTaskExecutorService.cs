/*
 * Starts execution of a prepared modification. It reads the modification's owner and comment,
 * records the comment in the documentation store, and passes the returned comment id to
 * ExecuteModification. The comment id is also stored in the task result.
 */
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.tasks;
using welvanix.core.framework.extensions;
using welvanix.core.framework.services.tasks.taskEngine;
using welvanix.technologies.core.data.modification;
using welvanix.technologies.core.interfaces.modification;
using System.Threading;
using welvanix.core.framework.constants.tasks;

namespace welvanix.technologies.core.tasks.modification
{
    /// <summary>
    /// Starts a modification task.
    /// </summary>
    public sealed class StartModificationTaskExecutorService : TaskExecutorService<ModifyTaskParameter, ModifyTaskResult>
    {
        /// <summary>
        /// The injected modification storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.modification.IModificationStorage modificationStorage = default;

        /// <summary>
        /// The injected documentation storage service.
        /// </summary>
        [InjectedService(RunLevel.Startup)]
        private welvanix.technologies.core.interfaces.documentation.IDocumentationWriteStorage documentationWriteStorage = default;

        /// <summary>
        /// The injected current time service.
        /// </summary>
        [InjectedService(RunLevel.Load)]
        private welvanix.core.framework.interfaces.environment.ICurrentTime currentTime = default;

        /// <inheritdoc/>
        public override string TaskTypeId { get => "welvanix.modification.start"; }

        /// <inheritdoc/>
        protected override void ExecuteTask(TaskConfigurationData taskConfiguration, ModifyTaskParameter parameter, ModifyTaskResult previousValue, TaskResultData result, ModifyTaskResult resultValue, ManualResetEvent cancelContextEvent, ManualResetEvent notLongerAliveTaskEvent, ManualResetEvent terminateTaskEngineEvent)
        {
            /* document the user comment of the modification */
            var modificationInformation = modificationStorage.GetModificationInformation(parameter.ModificationId);
            // The comment is documented as plain text under the modification owner's user id,
            // stamped with the current UTC time. The returned id is kept in resultValue.
            resultValue.UserCommentId = documentationWriteStorage.WriteUserComment(modificationInformation.UserId, 0 /* plain text comment */, modificationInformation.UserComment, currentTime.GetCurrentUtcTime());

            // This call must follow WriteUserComment, because it needs the comment id that call
            // returned.
            modificationStorage.ExecuteModification(parameter.ModificationId, resultValue.UserCommentId);

            // The task is marked succeeded only after both storage calls have returned.
            result.TaskState = TaskStates.Succeeded;
        }
    }
}
