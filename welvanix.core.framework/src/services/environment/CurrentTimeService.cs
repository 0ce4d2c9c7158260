using System;
using welvanix.core.framework.interfaces;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.services.environment
{
    public sealed class CurrentTimeService : Service, ICurrentTime
    {
        #region Fields

        /// <summary>
        /// Captured when this service is constructed, so the "process start" is really the moment
        /// the service instance was created.
        /// </summary>
        private readonly DateTime processStartUtcTime = DateTime.UtcNow;

        #endregion Fields

        #region ICurrentTime Members

        /// <summary>
        /// Gets the process start utc time.
        /// </summary>
        /// <returns>DateTime object</returns>
        public DateTime GetProcessStartUtcTime()
        {
            return processStartUtcTime;
        }

        /// <summary>
        /// Gets the process up time utc.
        /// </summary>
        /// <returns>TimeSpan object</returns>
        public TimeSpan GetProcessUpTime()
        {
            // Computed from UTC on both sides, so daylight-saving changes do not skew the uptime.
            return GetCurrentUtcTime().Subtract(processStartUtcTime);
        }

        /// <summary>
        /// Gets the current utc time.
        /// </summary>
        /// <returns>DateTime object</returns>
        public DateTime GetCurrentUtcTime()
        {
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Gets the local time.
        /// </summary>
        /// <returns>DateTime object</returns>
        public DateTime GetCurrentLocalTime()
        {
            return DateTime.Now;
        }

        #endregion ICurrentTime Members
    }
}
