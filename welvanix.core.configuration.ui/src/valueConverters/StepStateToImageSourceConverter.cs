/*
 * Maps a StepState to an icon from the application's resources. NeedConfiguration gets the delete
 * icon and Configured gets the ok icon. None uses its own key, and any other value gets the
 * question icon. ConvertBack throws, so the conversion is one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using welvanix.core.configuration.ui.controls;

namespace welvanix.core.configuration.ui.valueConverters
{
    /// <summary>
    /// Converts <see cref="StepState"/> object to <see cref="ImageSource"/> object.
    /// </summary>
    [ValueConversion(sourceType: typeof(StepState), targetType: typeof(ImageSource))]
    public sealed class StepStateToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            StepState state;

            // Null or any other type throws ArgumentException instead of returning a default icon.
            if (value is StepState s)
                state = s;
            else
                throw new ArgumentException(message: $"The {nameof(targetType)} must be {nameof(StepState)}");

            string resourceKey = "Question-Image";

            switch (state)
            {
                case StepState.None:
                    resourceKey = "";
                    break;

                case StepState.NeedConfiguration:
                    resourceKey = "Delete-Image";
                    break;

                case StepState.Configured:
                    resourceKey = "Ok-Image";
                    break;
            }

            // A key with no matching resource gives null, which the cast passes through to the
            // binding.
            var result = (ImageSource)Application.Current.Resources[resourceKey];

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
