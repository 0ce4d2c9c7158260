/*
 * Keeps one chain of task event handlers per TaskTypeId, with the most recently registered handler
 * at the head.
 */
using welvanix.core.framework.interfaces.tasks;
using System.Collections.Generic;

namespace welvanix.core.framework.services.tasks
{
    public sealed class TaskEventHandlerRegistryService : Service, ITaskEventHandlerRegistry
    {
        private readonly Dictionary<string, ITaskEventHandler> taskEventHandlers = new Dictionary<string, ITaskEventHandler>();

        public void RegisterTaskEventHandler(ITaskEventHandler taskEventHandler)
        {
            // A new handler for a known key links to the old head, so registering A and then B
            // yields B -> A, and B is called first.
            if (taskEventHandlers.TryGetValue(taskEventHandler.TaskTypeId, out var previousTaskEventHandler))
            {
                taskEventHandler.NextTaskEventHandler = previousTaskEventHandler;
            }

            taskEventHandlers[taskEventHandler.TaskTypeId] = taskEventHandler;
        }

        public ITaskEventHandler GetTaskEventHandler(string taskTypeId)
        {
            // Returns the head of the chain, or null when no handler was registered for
            // taskTypeId.
            return taskEventHandlers.TryGetValue(taskTypeId, out var taskEventHandler) ? taskEventHandler : null;
        }
    }
}
