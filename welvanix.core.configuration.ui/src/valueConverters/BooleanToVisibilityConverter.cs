/*
 * Maps a bool to Visibility for bindings: true gives Visible and false gives Collapsed, or the
 * other way round when the parameter is ConverterParameter.Inverse. Any value that is not a bool,
 * null included, yields Collapsed, and converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(typeof (bool), typeof (Visibility))]
    [Localizability(LocalizationCategory.NeverLocalize)]
    public sealed class BooleanToVisibilityConverter:IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool bval;

            if (value is bool) { bval = (bool)value; }
            else { return Visibility.Collapsed; }
            
            if (parameter == ConverterParameter.Inverse)
            {
                return bval ? Visibility.Collapsed : Visibility.Visible;
            }

            return bval ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
