/*
 * Forces a garbage collection on a timer once activated, and never more than once every five
 * seconds. Activate reads the interval from configuration, clamps it, and registers a handler with
 * the interval service. Deactivate removes that handler using the id it returned. Each tick calls
 * Collect, which compares the time service's current UTC time with the last collection.
 */
using System;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.interfaces.configuration;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.timer;

namespace welvanix.core.framework.services.environment
{
    public sealed class GarbageCollectorService : Service, IGarbageCollector
    {
        #region Fields

        /// <summary>
        /// MinValue gives the first Collect call a very large gap, so it does not wait.
        /// </summary>
        private DateTime lastCollectTime = DateTime.MinValue;

        private int intervalElapsedHandlerId;

        [InjectedService(RunLevel.Activate)]
        private IApplicationConfiguration applicationConfiguration;

        [InjectedService(RunLevel.Activate)]
        private IIntervalElapsed intervalElapsed;

        [InjectedService(RunLevel.Activate)]
        private ICurrentTime currentTime;

        #endregion Fields

        #region IGarbageCollector Members

        /// <summary>
        /// Collects this instance.
        /// </summary>
        public void Collect()
        {
            if (currentTime.GetCurrentUtcTime().Subtract(lastCollectTime).TotalSeconds > 5)
            {
                GC.Collect();
                lastCollectTime = currentTime.GetCurrentUtcTime();
            }
        }

        protected override void Activate()
        {
            base.Activate();

            // Keeps the configured value, default 600, between 60 and 14400 seconds: 30 becomes
            // 60, and 20000 becomes 14400.
            int gcIntervalSeconds = Math.Min(14400,
                Math.Max(60, applicationConfiguration.GetValue<int>("gc.intervalSeconds", 600)));

            intervalElapsedHandlerId = intervalElapsed.RegisterIntervalElapsedHandler(gcIntervalSeconds,
                onSecondChanged);
        }

        protected override void Deactivate()
        {
            intervalElapsed.UnregisterIntervalElapsedHandler(intervalElapsedHandlerId);

            base.Deactivate();
        }

        private void onSecondChanged(DateTime lastInterval, DateTime now)
        {
            Collect();
        }

        #endregion IGarbageCollector Members
    }
}
