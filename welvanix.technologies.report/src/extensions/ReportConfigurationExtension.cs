/*
 * Reads typed parameters from a report configuration's properties by name, with a fallback
 * default. The int and bool forms replace a missing value with the default's string and parse it
 * back, so a missing value and a value that cannot be parsed both end in the default. The enum
 * form parses the property directly.
 */
using welvanix.core.framework.data.io;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.query;
using welvanix.core.framework.data.security;
using welvanix.core.framework.interfaces.logging;
using welvanix.core.framework.interfaces.userManagement;
using welvanix.core.framework.services;
using welvanix.technologies.core.data;
using welvanix.technologies.core.data.scanner;
using welvanix.technologies.core.extensions;
using welvanix.technologies.core.interfaces;
using welvanix.technologies.core.interfaces.accounts;
using welvanix.technologies.core.interfaces.analysis;
using welvanix.technologies.core.interfaces.scan;
using welvanix.technologies.report.data;
using static welvanix.technologies.core.extensions.PropertyExtension;
using static welvanix.technologies.report.constants.ReportConfigurationProperties;

namespace welvanix.technologies.report.extensions
{
    public static class ReportConfigurationExtension
    {
        public static int GetParameterValue(this ReportConfigurationData configuration, string parameterName, int defaultValue)
        {
            string? valueString = configuration.Properties.GetValue(parameterName) ?? defaultValue.ToString();

            // Only a plain integer string parses here: "12" gives 12, while "12.5" or "abc" fails
            // and the default is returned.
            if(int.TryParse(valueString, out int value))
            {
                return value;
            }
            
            return defaultValue;
        }
        public static bool GetParameterValue(this ReportConfigurationData configuration, string parameterName, bool defaultValue)
        {
            string? valueString = configuration.Properties.GetValue(parameterName) ?? defaultValue.ToString();

            // bool.TryParse accepts true or false in any letter case, so the default's ToString
            // output of True or False parses back; "1" and "yes" fail.
            if (bool.TryParse(valueString, out bool value))
            {
                return value;
            }
            
            return defaultValue;
        }

        /// <summary>
        /// Reads an enum parameter given by name or number; a missing or unknown value gives the default.
        /// </summary>
        public static TEnum GetParameterValue<TEnum>(this ReportConfigurationData configuration, string parameterName, TEnum defaultValue) where TEnum : struct, Enum
        {
            // A missing property passes null, which Enum.TryParse rejects, so the default is
            // returned; ignoreCase is true, so member names match in any letter case.
            return Enum.TryParse(configuration.Properties.GetValue(parameterName), true, out TEnum value) ? value : defaultValue;
        }
    }
}
