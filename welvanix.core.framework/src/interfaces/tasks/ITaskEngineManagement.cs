/*
 * Reports and sets the task engine count and checks, with a bool result, for terminated engines.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.tasks
{
   public interface ITaskEngineManagement : IFeature
   {
      int CurrentTaskEngineCount { get; }

      bool CheckForTerminatedTaskEngines();
      void SetTaskEngineCount(int taskEngineCount);
   }
}
