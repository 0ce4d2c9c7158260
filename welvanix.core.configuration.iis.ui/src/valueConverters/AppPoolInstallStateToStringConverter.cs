using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using welvanix.core.configuration.iis.enums;
using nsAppPoolInstallState = welvanix.core.configuration.iis.enums.AppPoolInstallState;

namespace welvanix.core.configuration.iis.ui.valueConverters
{
    /// <summary>
    /// The declared types inform tooling only, and Convert accepts any object.
    /// </summary>
    [ValueConversion(typeof(nsAppPoolInstallState), typeof(string))]
    public sealed class AppPoolInstallStateToStringConverter:IValueConverter
    {
        #region Implementation of IValueConverter

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value produced by the binding source.</param><param name="targetType">The type of the binding target property.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and values of other types give null rather than a label.
            if (value is nsAppPoolInstallState appPoolInstallState)
            {
                // The culture argument is not passed on. The label comes from StringResources as
                // it stands.
                return Convert(appPoolInstallState);
            }
            return null;
        }

        /// <summary>
        /// Converts a value. 
        /// </summary>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        /// <param name="value">The value that is produced by the binding target.</param><param name="targetType">The type to convert to.</param><param name="parameter">The converter parameter to use.</param><param name="culture">The culture to use in the converter.</param>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Labels are not parsed back, so only one-way bindings are supported.
            throw new NotSupportedException();
        }
        #endregion

        /// <summary>
        /// This is public so code outside bindings can get the same label for a state.
        /// </summary>
        public static string Convert(nsAppPoolInstallState state)
        {
            switch (state)
            {
                case nsAppPoolInstallState.Unknown:
                    return StringResources.Unknown;

                case nsAppPoolInstallState.NotInstalled:
                    return StringResources.NotInstalled;

                case nsAppPoolInstallState.MisConfigured:
                    return StringResources.MisConfigured;

                case nsAppPoolInstallState.Installed:
                    return StringResources.Installed;

                // This is the fallback for states without a resource entry. An undefined value
                // such as (nsAppPoolInstallState)42 renders as "42", and a named one as its
                // identifier.
                default:
                    return state.ToString();
            }
        }
    }
}
