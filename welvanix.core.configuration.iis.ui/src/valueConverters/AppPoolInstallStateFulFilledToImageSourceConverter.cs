using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using welvanix.core.configuration.iis.enums;
using nsAppPoolInstallState = welvanix.core.configuration.iis.enums.AppPoolInstallState;

namespace welvanix.core.configuration.iis.ui.valueConverters
{
    /// <summary>
    /// Declares the source and target types for tooling only. Nothing checks the bound value at run
    /// time.
    /// </summary>
    [ValueConversion(typeof(nsAppPoolInstallState), typeof(ImageSource))]
    public sealed class AppPoolInstallStateFulFilledToImageSourceConverter : IValueConverter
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
            // This fallback stays for null, for values of another type, for Unknown and for any
            // state not listed below.
            var imageResourceId = "Question-Image";
            if (value is AppPoolInstallState appPoolInstallState)
            {
                switch (appPoolInstallState)
                {
                    // Both failing states share the error icon, so the image alone does not tell
                    // them apart.
                    case nsAppPoolInstallState.MisConfigured:
                    case nsAppPoolInstallState.NotInstalled:
                        imageResourceId = "ErrorCircle-Image";
                        break;

                    case nsAppPoolInstallState.Installed:
                        imageResourceId = "Ok-Image";
                        break;
                }
            }


            // This needs a running Application whose resources hold all three keys. A missing key
            // gives null, and a resource that is not an ImageSource throws InvalidCastException.
            return (ImageSource)Application.Current.Resources[imageResourceId];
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
            // One-way only. A TwoWay or OneWayToSource binding throws here.
            throw new NotSupportedException();
        }

        #endregion
    }
}
