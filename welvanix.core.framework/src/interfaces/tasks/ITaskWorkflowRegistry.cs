/*
 * Registers a workflow under a task type id and returns the workflow for an id.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskWorkflowRegistry : IFeature
   {
      void RegisterTaskWorkflow(string taskTypeId, ITaskWorkflow taskWorkflow);
      ITaskWorkflow GetTaskWorkflow(string taskTypeId);
   }
}
