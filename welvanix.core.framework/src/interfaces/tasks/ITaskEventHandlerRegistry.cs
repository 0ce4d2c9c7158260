/*
 * Registers task event handlers and looks one up by task type id; registration itself takes no
 * type id.
 */
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.services.tasks;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskEventHandlerRegistry : IFeature
   {
      void RegisterTaskEventHandler(ITaskEventHandler taskEventHandler);
      ITaskEventHandler GetTaskEventHandler(string taskTypeId);
   }
}
