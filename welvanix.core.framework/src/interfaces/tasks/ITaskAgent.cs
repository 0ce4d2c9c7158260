/*
 * Shuts down all task engines through a single call.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskAgent : IFeature
   {
      void ShutdownAllTaskEngines();
   }
}
