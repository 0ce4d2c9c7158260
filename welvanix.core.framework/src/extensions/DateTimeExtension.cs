/*
 * Truncates DateTime values, either to whole milliseconds keeping Kind, or to midnight of the same
 * date with Kind forced to Utc.
 */
using System;

namespace welvanix.core.framework.extensions
{
    public static class DateTimeExtension
    {
        public static DateTime ToLowResolution(this DateTime dateTime) => new DateTime(TimeSpan.TicksPerMillisecond * (dateTime.Ticks / TimeSpan.TicksPerMillisecond), dateTime.Kind);
        public static DateTime ToDate(this DateTime dateTime) => new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, 0, 0, 0, DateTimeKind.Utc);
    }
}
