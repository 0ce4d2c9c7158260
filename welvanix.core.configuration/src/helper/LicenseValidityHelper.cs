/*
 * Turns a license validity range into localized text. DateTime.MinValue as the start means "no
 * start", and DateTime.MaxValue as the end means "no end".
 */
using System;
using System.Globalization;

using welvanix.core.framework.data.licenses;

namespace welvanix.core.configuration.helper
{
    public static class LicenseValidityHelper
    {
        public static string ToLocalValidityString(LicenseValidityData licenseValidity, CultureInfo culture = null)
        {
            if (licenseValidity == null)
            {
                return null;
            }

            string validSince = null;
            string validUntil = null;

            // A start at DateTime.MinValue stays null, so it is left out of the text.
            if (licenseValidity.ValidSince > DateTime.MinValue)
            {
                validSince = DateTimeHelper.UtcToLocalShortDateTimeString(licenseValidity.ValidSince, culture ?? CultureInfo.CurrentUICulture);
            }

            if (licenseValidity.ValidUntil < DateTime.MaxValue)
            {
                validUntil = DateTimeHelper.UtcToLocalShortDateTimeString(licenseValidity.ValidUntil, culture ?? CultureInfo.CurrentUICulture);
            }

            // With no end, the result is Perpetual, or "perpetual starting from" when a start
            // exists.
            if (validUntil == null)
            {
                if (validSince != null)
                {
                    return string.Format(StringResources.PerpetualStartingFromFormat, validSince);
                }

                return StringResources.Perpetual;
            }

            // When both bounds are set, FromUntilFormat gets the start as {0} and the end as {1}.
            // With only an end, UntilFormat gets the end as {0}.
            if (validSince != null)
            {
                return string.Format(StringResources.FromUntilFormat, validSince, validUntil);
            }

            return string.Format(StringResources.UntilFormat, validUntil);
        }
    }
}
