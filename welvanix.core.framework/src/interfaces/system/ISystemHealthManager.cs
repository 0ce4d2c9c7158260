/*
 * Registers component types with OK and warning minimum micro service counts, and returns the
 * system health.
 */
using welvanix.core.framework.data.system;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.system
{
   public interface ISystemHealthManager : IFeature
   {
      void RegisterComponentType(int componentType, int okMinMicroServiceCount, int warningMinMicroServiceCount);
      SystemHealthData GetSystemHealth();
   }
}
