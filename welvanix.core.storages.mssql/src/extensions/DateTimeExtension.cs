/*
 * Prepares date values for storage by clamping them into a fixed range and cutting them to whole
 * milliseconds.
 */
using System;

namespace welvanix.core.storages.mssql.extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// MaxSqlDateTime is midnight starting 9999-12-31, so later times that day clamp down to
        /// it.
        /// </summary>
        private static readonly DateTime MinSqlDateTime = new DateTime(1753, 1, 1);
        private static readonly DateTime MaxSqlDateTime = new DateTime(9999, 12, 31);

        public static DateTime ToSqlDateTime(this DateTime dateTime)
        {
            long dateTimeValue = Math.Max(MinSqlDateTime.Ticks, Math.Min(MaxSqlDateTime.Ticks, dateTime.Ticks));

            // Integer division drops sub-millisecond ticks, so 1.2345 ms becomes 1 ms; the kind is
            // set to Utc without any conversion.
            return new DateTime((dateTimeValue / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
        }

        public static long ToSqlDateTimeTicks(this long dateTimeTicks)
        {
            // Zero stays zero, as an unset marker, instead of being raised to the 1753 minimum.
            return dateTimeTicks == 0 ? 0 : new DateTime((Math.Max(MinSqlDateTime.Ticks, Math.Min(MaxSqlDateTime.Ticks, dateTimeTicks)) / TimeSpan.TicksPerMillisecond) *
                                                         TimeSpan.TicksPerMillisecond,
                                                         DateTimeKind.Utc).Ticks;
        }
    }
}
