/*
 * Holds the English display texts of the license unit as constants. Being const, each text is
 * copied at compile time into the code that uses it. Names ending in Format carry string.Format
 * placeholders.
 */
namespace welvanix.core.configuration
{
    /// <summary>
    /// Texts of the license unit and its helpers.
    /// </summary>
    internal static class StringResources
    {
        public const string Perpetual = "Perpetual";
        /// <summary>
        /// Takes one argument for {0}. PerpetualStartingFromFormat and UntilFormat work the same
        /// way, while FromUntilFormat takes two.
        /// </summary>
        public const string ExpiresFormat = "Expires {0}";
        public const string PerpetualStartingFromFormat = "Perpetual, starting from {0}";
        public const string FromUntilFormat = "From {0} until {1}";
        public const string UntilFormat = "Until {0}";
        public const string NoDataAvailable = "No data available";
        /// <summary>
        /// Texts for the two LPE_ values.
        /// </summary>
        public const string LPE_None = "None";
        public const string LPE_Suite = "CARO Suite";
        /// <summary>
        /// These texts label the license file parameter and report its three validation failures:
        /// an empty value, a path without extension, and a file that does not exist.
        /// </summary>
        public const string License_LicenseFile_ParameterLabel = "License file";
        public const string License_LicenseFile_ParameterDescription = "Path to the license file";
        public const string License_LicenseFile_NonEmptyValueRequired = "No license file specified.";
        public const string License_LicenseFile_PathWithExtensionRequired = "The path to the license file is invalid.";
        public const string License_LicenseFile_PathMustExistAndAccessible = "The specified license file does not exist.";
        /// <summary>
        /// Messages shown when no license is registered or its validity has ended.
        /// </summary>
        public const string License_Error_NoLicenseRegistered = "Not licensed";
        public const string License_Error_LicenseValidityHasExpired = "License expired";
        /// <summary>
        /// Row labels for the license details.
        /// </summary>
        public const string License_LicenseProductEditionName = "Edition";
        public const string License_LicenseIssueDateTimeName = "Issued";
        public const string License_LicenseValidityName = "License period";
        public const string License_LicenseMaintenanceUntilDateTimeName = "Maintenance";
    }
}
