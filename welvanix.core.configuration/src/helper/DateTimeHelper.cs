/*
 * Formats UTC timestamps as local short date and time text. Expiry dates become either a perpetual
 * label or a localized "expires" message.
 */
using System;
using System.Globalization;

namespace welvanix.core.configuration.helper
{
    public static class DateTimeHelper
    {
        public static string UtcToLocalShortDateTimeString(DateTime dateTimeUtc, CultureInfo culture = null)
        {
            var dateTimeLocal = dateTimeUtc.ToLocalTime();
            // The culture only formats the "{0} {1}" join. ToShortDateString and ToShortTimeString
            // use the thread's current culture.
            return string.Format(culture ?? CultureInfo.CurrentUICulture, "{0} {1}", dateTimeLocal.ToShortDateString(), dateTimeLocal.ToShortTimeString());
        }

        public static string UtcToLocalExpirationDateTimeString(DateTime? value, CultureInfo culture = null)
        {
            if (!value.HasValue)
            {
                return null;
            }

            var utc = value.GetValueOrDefault();

            var absoluteMaxValue = DateTime.MaxValue;
            // Any value within one year of DateTime.MaxValue means "no expiry". This covers stored
            // maximum values, and values a few months short of the maximum, which still read as
            // perpetual.
            if (utc >= absoluteMaxValue.AddYears(-1))
            {
                return StringResources.Perpetual;
            }

            return string.Format(
                StringResources.ExpiresFormat,
                UtcToLocalShortDateTimeString(utc, culture ?? CultureInfo.CurrentUICulture)
            );
        }
    }
}
