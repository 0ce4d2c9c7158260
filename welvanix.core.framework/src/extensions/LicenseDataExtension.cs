using welvanix.core.framework.data.licenses;
using welvanix.core.framework.interfaces.environment;

namespace welvanix.core.framework.extensions
{
    /// <summary>
    ///     Provides extension methods for the <see cref="LicenseItemData"/> class.
    /// </summary>
    public static class LicenseDataExtension
    {
        /// <summary>
        ///     Determines if a <see cref="LicenseItemData"/> instance is not <c>null</c> and valid.
        /// </summary>
        /// <param name="licenseItem">
        ///     The <see cref="LicenseItemData"/> instance.
        /// </param>
        /// <param name="currentTime">
        ///     The current time service instance.
        /// </param>
        /// <returns>
        ///     Returns <c>true</c> if the license item is not <c>null</c> and valid, otherwise <c>false</c>.
        /// </returns>
        public static bool IsValid(this LicenseItemData licenseItem, ICurrentTime currentTime)
        {
            // A null item is invalid. Expiry is inclusive: ValidUntil equal to the current UTC
            // time still counts as valid, so ValidUntil is compared as UTC.
            return licenseItem != null && licenseItem.ValidUntil >= currentTime.GetCurrentUtcTime();
        }
    }
}
