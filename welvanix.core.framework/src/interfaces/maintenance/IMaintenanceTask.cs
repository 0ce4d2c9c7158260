/*
 * A maintenance task with a priority and an Execute method that receives a DateTime named now.
 */
using System;
using welvanix.core.framework.constants.maintenance;

namespace welvanix.core.framework.interfaces.maintenance
{
    public interface IMaintenanceTask
    {
        MaintenanceTaskPriority Priority { get; }
        void Execute(DateTime now);
    }
}
