/*
 * Turns an integer health severity into an icon looked up in the application's resources.
 * ConvertBack throws, so the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace welvanix.core.configuration.ui.valueConverters
{
    /// <summary>
    /// Converts <see cref="int"/> severity value to <see cref="ImageSource"/>.
    /// </summary>
    [ValueConversion(sourceType: typeof(int), targetType: typeof(ImageSource))]
    public sealed class HealthSeverityToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is int severity))
                throw new ArgumentException(message: $"The {nameof(targetType)} must be {nameof(Int32)}");

            // This default covers any severity other than 0, 1 or 2. For example, 3 or -1 both
            // give the question icon.
            string resourceKey = "Question-Image";

            if (severity == 0)
                resourceKey = "ErrorCircle-Image";

            else if (severity == 1)
                resourceKey = "Warning-Image";

            else if (severity == 2)
                resourceKey = "Info-Image";

            // The lookup runs on every conversion. A key with no resource gives null, which the
            // cast passes through.
            var result = (ImageSource)Application.Current.Resources[resourceKey];

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
