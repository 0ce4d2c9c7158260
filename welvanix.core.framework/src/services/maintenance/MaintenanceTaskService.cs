/*
 * Base for maintenance tasks that register themselves with the maintenance service and run once a
 * day at a configured local hour, and optionally also on the first call. Execute(DateTime)
 * receives each tick, converts the subclass's local hour into a UTC hour and, when it matches the
 * tick's hour, calls the subclass's parameterless Execute. Subclasses can process a batch through
 * ExecuteMaintenanceTasks, which runs one action per item, logs each failure separately and stops
 * early once a configured time budget is used up.
 */
using System;
using System.Diagnostics;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.maintenance;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.maintenance;

namespace welvanix.core.framework.services.maintenance
{
    /// <summary>
    /// Uses simple generics to implementing common maintenance task.
    /// </summary>
    public abstract class MaintenanceTaskService : Service, IMaintenanceTask
    {
        [InjectedService(RunLevel.Register)]
        private IMaintenance maintenance;

        [InjectedService(RunLevel.Activate)]
        protected ICurrentTime currentTime;

        [InjectedService(RunLevel.Activate)]
        protected IApplicationConfiguration applicationConfiguration;

        protected abstract int LocalExecutionHour { get; }
        protected abstract bool ExecuteOnStartup { get; }

        /// <summary>
        /// MinValue marks that no run has happened yet; this is what lets ExecuteOnStartup act on
        /// the first call only.
        /// </summary>
        private DateTime lastExecutionTime = DateTime.MinValue;

        /// <summary>
        /// Converts with the standard UTC offset and wraps into 0 to 23: local 2 at UTC+1 gives 1,
        /// local 0 at UTC+3 gives -3 and so 21, local 23 at UTC-5 gives 28 and so 4. Daylight
        /// saving time is not applied.
        /// </summary>
        private int UtcExecutionHour
        {
            get
            {
                int hour = LocalExecutionHour - TimeZoneInfo.Local.BaseUtcOffset.Hours;
                if (hour >= 24)
                    return hour - 24;
                else if (hour >= 0)
                    return hour;
                else
                    return 24 + hour;
            }
        }

        protected abstract void Execute();
        public abstract MaintenanceTaskPriority Priority { get; }

        /// <summary>
        /// Gets a specific number of maintenance tasks and pass them one by one to <paramref name="maintenanceAction"/>.
        /// </summary>
        /// <typeparam name="TParameter">Type of the maintenance option parameters.</typeparam>
        /// <param name="actionParameters">Maintenance option parameters array.</param>
        /// <param name="actionStartingTextGenerator">Log message generator for starting maintenance action.</param>
        /// <param name="actionFailedTextGenerator">Log message generator for failing maintenance action.</param>
        /// <param name="actionFinishedTextGenerator">Log message generator for finishing maintenance action.</param>
        /// <param name="maintenanceAction">Delegate that executes the maintenance action.</param>
        protected int ExecuteMaintenanceTasks<TParameter>(TParameter[] actionParameters, string maintenanceConfigPath,
            Func<int, string> actionStartingTextGenerator, Func<TParameter, Exception, string> actionFailedTextGenerator, 
            Func<int, string> actionFinishedTextGenerator, Action<TParameter> maintenanceAction)
        {
            // Null or empty input returns 0 without logging anything.
            if (actionParameters == null || actionParameters.Length == 0)
                return 0;
            LogInfo(actionStartingTextGenerator(actionParameters.Length));
            var maxExecutionMinutes = applicationConfiguration.GetValue($"{maintenanceConfigPath}.maxExecutionMinutes", 60);
            var stopwatch = Stopwatch.StartNew();
            int executedMaintenanceTasks = 0;
            foreach (var maintenanceParams in actionParameters)
            {
                try
                {
                    maintenanceAction(maintenanceParams);
                    executedMaintenanceTasks++;
                }
                catch (Exception exception)
                {
                    LogError(actionFailedTextGenerator(maintenanceParams, exception));
                }
                // The time check follows each item, so at least one item always runs and a slow
                // item is never interrupted; with the default of 60, items still left after an
                // hour are skipped in this call.
                if (stopwatch.Elapsed.TotalMinutes > maxExecutionMinutes)
                    break;
            }
            LogInfo(actionFinishedTextGenerator(executedMaintenanceTasks));
            return executedMaintenanceTasks;
        }

        protected override void Register()
        {
            base.Register();
            maintenance.RegisterMaintenanceTask(this);
        }

        public void Execute(DateTime now)
        {
            var localExecutionHour = UtcExecutionHour;
            // now.Hour is compared with a UTC hour, so now must be UTC. The last run time is
            // stored before Execute, so a startup run that throws is not repeated on the next
            // tick.
            if ((lastExecutionTime == DateTime.MinValue && ExecuteOnStartup) || localExecutionHour == now.Hour)
            {
                lastExecutionTime = now;
                Execute();
            }
        }
    }
}
