/*
 * Formats a license's issue date as local short date and time, followed by the issuer in
 * parentheses, for example "<date> <time> (Issuer)". A null license gives null.
 */
using System.Globalization;

using welvanix.core.framework.data.licenses;

namespace welvanix.core.configuration.helper
{
    public static class LicenseInfoHelper
    {
        public static string ToLocalLicenseInfoIssueString(LicenseInfoData licenseInfo, CultureInfo culture = null)
        {
            if (licenseInfo == null)
            {
                return null;
            }

            return DateTimeHelper.UtcToLocalShortDateTimeString(licenseInfo.IssueDate, culture ?? CultureInfo.CurrentUICulture) + " (" + licenseInfo.Issuer + ")";
        }
    }
}
