/*
 * Feature contract that registers IMaintenanceTask objects.
 */
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.maintenance
{
    public interface IMaintenance : IFeature
    {
        void RegisterMaintenanceTask(IMaintenanceTask maintenanceTask);
    }
}
