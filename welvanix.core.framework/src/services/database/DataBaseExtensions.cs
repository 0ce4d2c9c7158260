/*
 * Clamps a DateTime between the two fixed bounds in the code, working on ticks only, so the
 * result's Kind is Unspecified.
 */
using System;

namespace welvanix.core.framework.services.database
{
    public static class DataBaseExtensions
    {
        public static DateTime GetSqlTime(this DateTime time)
        {
            return new DateTime(Math.Max(new DateTime(2000, 1, 1).Ticks, Math.Min(new DateTime(3999, 12, 31).Ticks, time.Ticks)));
        }
    }
}
