using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using welvanix.core.configuration.iis.enums;
using nsExecutionState = welvanix.core.configuration.iis.enums.ExecutionState;

namespace welvanix.core.configuration.iis.ui.valueConverters
{
    /// <summary>
    /// The declared types are for tooling only. Nothing checks the bound value.
    /// </summary>
    [ValueConversion(typeof(nsExecutionState), typeof(ImageSource))]
    public sealed class ExecutionStateFulFilledToImageSourceConverter:IValueConverter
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
            // This stays for null, for non-ExecutionState values and for any state not listed
            // below.
            var imageResourceId = "Question-Image";
            if (value is ExecutionState executionState)
            {
                switch (executionState)
                {
                    // Only Success gives the OK icon. Every other listed state, including
                    // Scheduled and InProgress, shows the error icon.
                    case nsExecutionState.NotInstalled:
                    case nsExecutionState.Stopped:
                        imageResourceId = "ErrorCircle-Image";
                        break;
                    case nsExecutionState.Started:
                        imageResourceId = "Ok-Image";
                        break;
                    case nsExecutionState.Starting:
                    case nsExecutionState.Stopping:
                        imageResourceId = "ErrorCircle-Image";
                        break;
                }
            }

            // This needs a running Application with these keys in its resources. A missing key
            // returns null, and a resource that is not an ImageSource throws InvalidCastException.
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
            // Converting back is not supported, so bind one-way.
            throw new NotSupportedException();
        }

        #endregion
    }
}
