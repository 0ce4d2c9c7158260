/*
 * Provides the license configuration unit, whose single parameter is the path of a license file.
 * The validator checks that path, and LoadCurrentConfiguration reports the IsConfiguredTag marker
 * instead of a path once storage holds a licensed edition. TestAndSaveConfiguration reads the file
 * and adds it to storage only when the submitted value differs from the current one, then runs
 * TestCurrentConfiguration. That test checks for a licensed edition and then the validity period
 * against the current UTC time. Results map the parameter name, or SaveResultTag, to a message,
 * and a null message means success.
 */
using welvanix.core.configuration.data;
using welvanix.core.configuration.helper;
using welvanix.core.framework.attributes;
using welvanix.core.framework.constants.services;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.licenses;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.environment;
using welvanix.core.framework.interfaces.io;
using welvanix.core.framework.interfaces.licenses;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace welvanix.core.configuration.services
{
    public sealed class LicenseConfigurationService : UnitConfigurationService
    {
        public const String UnitName = "License";
        public const String LicenseFileParameterName = "license.FilePath";

        /// <summary>
        /// Result key used instead of the parameter name when the storage rejects a new license, so
        /// callers can tell a save failure from a test failure.
        /// </summary>
        public const String SaveResultTag = ":saveResult:";
        /// <summary>
        /// Stands in for the file path once a licensed edition is stored, so a configuration loaded
        /// from storage passes validation and compares equal without any file.
        /// </summary>
        public const String IsConfiguredTag = ":isConfigured:";

        /// <summary>
        /// These three services are injected at the Activate run level and are dereferenced by the
        /// validator and by every public method below.
        /// </summary>
        [InjectedService(RunLevel.Activate)]
        private ICurrentTime currentTime;
        [InjectedService(RunLevel.Activate)]
        private IFileSystem fileSystem;
        [InjectedService(RunLevel.Activate)]
        private ILicenseStorage licenseStorage;

        /// <summary>
        /// The null-conditional gives a nullable value, and a null compared with 0 is false, so
        /// both a null license and edition 0 count as unlicensed.
        /// </summary>
        private Boolean isLicensed(LicenseInfoData licenseInfo)
        {
            return licenseInfo?.ProductEdition > 0;
        }

        /// <summary>
        /// Both bounds are inclusive, and a warning is logged whenever the check fails, including
        /// for a null validity.
        /// </summary>
        private Boolean isInLicensePeriod(LicenseValidityData licenseValidity)
        {
            DateTime currentDateTime = currentTime.GetCurrentUtcTime();
            // Example: with ValidSince 1 Jan, ValidUntil 31 Dec and the current time exactly 31
            // Dec at the same instant, the result is true, while one tick later it is false.
            Boolean isInPeriod = licenseValidity != null && currentDateTime >= licenseValidity.ValidSince && currentDateTime <= licenseValidity.ValidUntil;
            if (!isInPeriod)
            {
                if (licenseValidity == null)
                {
                    LogWarning("License not valid because license validity is null.");
                }
                else
                {
                    LogWarning("License out of validity period (Valid since: {0}, Valid until: {1}, Now: {2})", licenseValidity.ValidSince, licenseValidity.ValidUntil, currentDateTime);
                }
            }
            return isInPeriod;
        }

        #region IUnitConfiguration
        public override Dictionary<String, ConfigurationParameterData> Parameters { get; }
        /// <summary>
        /// Position of this unit among the other registered configuration units.
        /// </summary>
        public override Int32 Order { get; } = 40;
        public override String Name { get; } = LicenseConfigurationService.UnitName;

        public LicenseConfigurationService()
        {
            // Declares one string parameter whose text converters are identity functions, so the
            // stored value is the raw path or the tag.
            Parameters = new Dictionary<String, ConfigurationParameterData>()
            {
                { LicenseConfigurationService.LicenseFileParameterName, new ConfigurationParameterData()
                {
                    Name = LicenseConfigurationService.LicenseFileParameterName,
                    Label = StringResources.License_LicenseFile_ParameterLabel.ToLanguageString(),
                    Description = StringResources.License_LicenseFile_ParameterDescription.ToLanguageString(),
                    HideInputValue = false,
                    DataType = typeof(String),
                    Validator = (Object value, Dictionary<String, Object> configuration) =>
                    {
                        // A null return means the value is valid, and any non-null language string
                        // is the error shown for the parameter.
                        try
                        {
                            // A non-string value throws InvalidCastException here, which the catch
                            // below turns into an error message.
                            String licenseFileName = (String)value;
                            // This check comes first so the marker passes without reaching the
                            // extension and file-existence checks.
                            if (String.Equals(licenseFileName, LicenseConfigurationService.IsConfiguredTag))
                            {
                                return null;
                            }
                            else if (String.IsNullOrEmpty(licenseFileName))
                            {
                                return StringResources.License_LicenseFile_NonEmptyValueRequired.ToLanguageString();
                            }
                            else if (!Path.HasExtension(licenseFileName))
                            {
                                return StringResources.License_LicenseFile_PathWithExtensionRequired.ToLanguageString();
                            }
                            else if (!fileSystem.FileExists(licenseFileName))
                            {
                                return StringResources.License_LicenseFile_PathMustExistAndAccessible.ToLanguageString();
                            }
                            else
                            {
                                return null;
                            }
                        }
                        catch (Exception exc)
                        {
                            // Any exception, including one from the file system, becomes a
                            // validation error instead of propagating.
                            return exc.Message.ToLanguageString();
                        }
                    },
                    ConvertFromString = (string value) => { return value; },
                    ConvertToString = (object value) => { return (string)value; },
                }
                }
            };
        }

        public override Dictionary<String, Object> CreateDefaultConfiguration()
        {
            // The empty default path fails the validator until a real file path or the marker is
            // supplied.
            return new Dictionary<string, object>()
            {
                { LicenseConfigurationService.LicenseFileParameterName, String.Empty },
            };
        }

        public override Dictionary<String, Object> LoadCurrentConfiguration()
        {
            // With no stored license the result has no entry at all, with a licensed edition it
            // holds the marker, and with edition 0 or less it holds an empty string. Storage
            // exceptions are swallowed into an empty dictionary.
            try
            {
                LicenseInfoData licenseInfo = licenseStorage.GetLicenseInfo();
                return licenseInfo == null ? new Dictionary<String, Object>() : new Dictionary<String, Object>()
                {
                    { LicenseFileParameterName, licenseInfo.ProductEdition > 0 ? LicenseConfigurationService.IsConfiguredTag : String.Empty }
                };
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// Reads storage directly and ignores the configuration argument. It returns an empty array
        /// when no license info can be read and four rows otherwise.
        /// </summary>
        public override SummaryData[] GetSummary(Dictionary<String, Object> configuration)
        {
            LicenseInfoData licenseInfo;
            try
            {
                licenseInfo = licenseStorage.GetLicenseInfo();
            }
            catch
            {
                licenseInfo = null;
            }
            if (licenseInfo == null)
            {
                return new SummaryData[] { };
            }

            DateTime? validUntilDateTime = licenseInfo.MaintenanceUntil;
            DateTime issueDateTime = licenseInfo.IssueDate;
            // Unlike GetLicenseInfo above, this call and GetProductEdition are outside any try, so
            // their exceptions reach the caller.
            LicenseValidityData validity = licenseStorage.GetLicenseValidity();

            return new SummaryData[]
            {
                new SummaryData()
                {
                    Name = StringResources.License_LicenseProductEditionName.ToLanguageString(),
                    Value = LicenseProductEditionHelper.ToLanguageString(licenseStorage.GetProductEdition())
                },
                new SummaryData()
                {
                    Name = StringResources.License_LicenseIssueDateTimeName.ToLanguageString(),
                    Value = DateTimeHelper.UtcToLocalShortDateTimeString(issueDateTime, CultureInfo.CurrentUICulture).ToLanguageString()
                },
                new SummaryData()
                {
                    Name = StringResources.License_LicenseValidityName.ToLanguageString(),
                    Value = (validity == null ? StringResources.NoDataAvailable : LicenseValidityHelper.ToLocalValidityString(validity)).ToLanguageString()
                },
                new SummaryData()
                {
                    Name = StringResources.License_LicenseMaintenanceUntilDateTimeName.ToLanguageString(),
                    Value = DateTimeHelper.UtcToLocalExpirationDateTimeString(validUntilDateTime).ToLanguageString()
                },
            };
        }

        /// <summary>
        /// A missing key on either side makes the configurations unequal, so
        /// TestAndSaveConfiguration then tries to store the license. Example: a current
        /// ":isConfigured:" against a submitted "key.lic" is unequal, and paths differing only in
        /// letter case are equal.
        /// </summary>
        public override Boolean AreConfigurationsEqual(Dictionary<String, Object> config1, Dictionary<String, Object> config2)
        {
            return config1.ContainsKey(LicenseConfigurationService.LicenseFileParameterName) &&
                config2.ContainsKey(LicenseConfigurationService.LicenseFileParameterName) &&
                String.Equals((String)config1[LicenseConfigurationService.LicenseFileParameterName], (String)config2[LicenseConfigurationService.LicenseFileParameterName], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The license edition is checked before the validity period, and only the first failing
        /// check is reported.
        /// </summary>
        public override Dictionary<String, LanguageStringData> TestCurrentConfiguration(Action<TimeSpan> testProgress)
        {
            try
            {
                if (!isLicensed(licenseStorage.GetLicenseInfo()))
                {
                    return new Dictionary<String, LanguageStringData>()
                    {
                        { LicenseConfigurationService.LicenseFileParameterName, StringResources.License_Error_NoLicenseRegistered.ToLanguageString() }
                    };
                }
                if (!isInLicensePeriod(licenseStorage.GetLicenseValidity()))
                {
                    return new Dictionary<String, LanguageStringData>()
                    {
                        { LicenseConfigurationService.LicenseFileParameterName, StringResources.License_Error_LicenseValidityHasExpired.ToLanguageString() }
                    };
                }
                // A null message under the parameter key signals that the test passed.
                return new Dictionary<String, LanguageStringData>() { { LicenseConfigurationService.LicenseFileParameterName, null } };
            }
            catch (Exception exc)
            {
                // Exceptions from storage or the time service are logged and returned as the
                // parameter's message rather than rethrown.
                LogError(exc.Message);
                return new Dictionary<String, LanguageStringData>()
                {
                    { LicenseConfigurationService.LicenseFileParameterName, exc.Message.ToLanguageString() }
                };
            }
        }

        public override Dictionary<String, LanguageStringData> TestAndSaveConfiguration(Dictionary<String, Object> configuration, Action<TimeSpan> testProgress)
        {
            // Obtener la configuración actual.
            Dictionary<String, Object> currentConfiguration;
            try
            {
                currentConfiguration = this.LoadCurrentConfiguration();
            }
            catch
            {
                currentConfiguration = new Dictionary<String, Object>();
            }

            try
            {
                // Si la licencia es diferente a la actual, almacenar la nueva.
                if (!this.AreConfigurationsEqual(currentConfiguration, configuration))
                {
                    String licenseFilePath = (String)configuration[LicenseConfigurationService.LicenseFileParameterName];
                    String licenseContent = fileSystem.ReadAllText(licenseFilePath);
                    // A non-null result is the storage's rejection message. It is returned under
                    // SaveResultTag, and the test is skipped.
                    LanguageStringData addLicenseResult = licenseStorage.AddLicense(licenseContent);

                    if (addLicenseResult != null)
                    {
                        return new Dictionary<String, LanguageStringData>()
                        {
                            { LicenseConfigurationService.SaveResultTag, addLicenseResult },
                        };
                    }
                }
                // Realizar el test de la licencia.
                return this.TestCurrentConfiguration(testProgress);
            }
            catch (Exception exc)
            {
                LogError(exc.Message);
                return new Dictionary<String, LanguageStringData>()
                {
                    { LicenseConfigurationService.LicenseFileParameterName, exc.Message.ToLanguageString() }
                };
            }
        }
        #endregion
    }
}
