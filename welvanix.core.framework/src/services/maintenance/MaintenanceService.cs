/*
 * Runs registered maintenance tasks in ascending priority order, once at activation and again on
 * every hourly timer event. Each task gets the same time, and a task that throws is logged without
 * stopping the tasks after it.
 */
using System;
using System.Collections.Generic;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.constants.timer;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.maintenance;
using welvanix.core.framework.interfaces.services;
using welvanix.core.framework.interfaces.timer;
using welvanix.core.framework.services.maintenance;

namespace welvanix.core.framework.services.maintenance
{
    /// <summary>
    /// Provides the maintenance service to executes maintenance tasks.
    /// </summary>
    public sealed class MaintenanceService : Service, IMaintenance, IFeature
    {
        private readonly List<IMaintenanceTask> maintenanceTasks = new List<IMaintenanceTask>();

        [InjectedService(RunLevel.Load)]
        private ICurrentTime currentTime;

        [InjectedService(RunLevel.Load)]
        private ITimer timer;

        /// <summary>
        /// Registers a new maintenance task.
        /// </summary>
        /// <param name="maintenanceTask"></param>
        public void RegisterMaintenanceTask(IMaintenanceTask maintenanceTask)
        {
            // Late registration only logs a warning; the task is still added.
            if (ServiceManager.CurrentRunLevel > RunLevel.Register)
                LogWarning($"Maintenance tasks should be registered on run level {nameof(RunLevel.Register)} or earlier.");
            lock (maintenanceTasks)
            {
                maintenanceTasks.Add(maintenanceTask);
                // Sorts ascending by priority after every add; List.Sort is not stable, so tasks
                // with equal priority have no fixed order.
                maintenanceTasks.Sort((mt1, mt2) => mt1.Priority.CompareTo(mt2.Priority));
            }
        }

        /// <summary>
        /// Runs once right away with the current UTC time, so the tasks need not wait for the first
        /// hour change.
        /// </summary>
        protected override void Activate()
        {
            base.Activate();
            // Register for hourly events to trigger maintenance
            timer.RegisterTimerEventHandler(TimerEvent.HourChanged, executeMaintenanceTasks);
            // Start initial maintenance on startup
            executeMaintenanceTasks(currentTime.GetCurrentUtcTime());
        }

        protected override void Deactivate()
        {
            // Unregistered before base deactivation so no hourly run starts on a deactivated
            // service.
            timer.UnregisterTimerEventHandler(TimerEvent.HourChanged, executeMaintenanceTasks);
            base.Deactivate();
        }

        private void executeMaintenanceTasks(DateTime now)
        {
            // The lock covers the whole run, so tasks never overlap and a registration waits until
            // the run has finished.
            lock (maintenanceTasks)
                foreach (var maintenanceTask in maintenanceTasks)
                {
                    try
                    {
                        maintenanceTask.Execute(now);
                    }
                    catch (Exception exception)
                    {
                        LogError(exception.ToString());
                    }
                }
        }
    }
}
