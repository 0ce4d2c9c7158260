/*
 * Chooses an icon for a Windows feature state from the application's resources. Each pending state
 * has its own pending icon, Disabled gets the error-circle icon and Enabled gets the ok icon. Any
 * other value gets the question icon. ConvertBack throws, so the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using welvanix.core.configuration.constants;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(sourceType: typeof(WindowsFeatureState), targetType: typeof(ImageSource))]
    public sealed class WindowsFeatureStateToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            WindowsFeatureState state;

            // Input that is not a WindowsFeatureState, including null, throws ArgumentException.
            if (value is WindowsFeatureState s)
                state = s;
            else
                throw new ArgumentException(message: $"The {nameof(targetType)} must be {nameof(WindowsFeatureState)}");

            // This fallback applies to enum values outside the four handled cases.
            string imageSourceKey = "Question-Image";

            switch (state)
            {
                case WindowsFeatureState.DisablePending:
                    imageSourceKey = "DisablePending-Image";
                    break;

                case WindowsFeatureState.Disabled:
                    imageSourceKey = "ErrorCircle-Image";
                    break;

                case WindowsFeatureState.EnablePending:
                    imageSourceKey = "EnablePending-Image";
                    break;

                case WindowsFeatureState.Enabled:
                    imageSourceKey = "Ok-Image";
                    break;
            }

            // Resources are looked up at conversion time, so they must be in Application.Current's
            // resources when the binding updates. A missing key gives null.
            var result = (ImageSource)Application.Current.Resources[imageSourceKey];

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
