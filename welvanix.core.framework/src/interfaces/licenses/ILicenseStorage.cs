/*
 * Feature contract for licenses: add license file content, read the edition, info, configuration
 * and validity, check a product id, and read typed values by path with a default.
 */
using System;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.licenses;
using welvanix.core.framework.interfaces.services;

namespace welvanix.core.framework.interfaces.licenses
{
    public interface ILicenseStorage : IFeature
    {
        /// <summary>
        /// Returns a LanguageStringData rather than a bool or a code.
        /// </summary>
        LanguageStringData AddLicense(string licenseFileContent);

        int GetProductEdition();

        LicenseInfoData GetLicenseInfo();
   
        object GetLicenseConfiguration();

        LicenseValidityData GetLicenseValidity();

        bool IsLicensed(string productId);
   
        /// <summary>
        /// The six Get…Value methods differ only in type; each takes a value path and a default of
        /// that type.
        /// </summary>
        bool GetBoolValue(string valuePath, bool defaultValue);

        string GetStringValue(string valuePath, string defaultValue);

        int GetIntValue(string valuePath, int defaultValue);

        long GetLongValue(string valuePath, long defaultValue);

        double GetDoubleValue(string valuePath, double defaultValue);

        DateTime GetDateTimeValue(string valuePath, DateTime defaultValue);
    }
}
