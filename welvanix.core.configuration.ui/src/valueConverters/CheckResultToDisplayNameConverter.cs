/*
 * Chains two converters that are set from outside. DictionaryValueConverter first turns the bound
 * value into language string data, and LanguageStringDataToDisplayNameConverter then turns that
 * into display text with the same target type, parameter and culture. If the first is unset, null
 * is passed to the second; if the second is unset, the result is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using welvanix.core.framework.data.localization;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(typeof(Dictionary<string, LanguageStringData>), typeof(string))]
    public sealed class CheckResultToDisplayNameConverter : IValueConverter
    {
        public IValueConverter DictionaryValueConverter { get; set; }
        
        public IValueConverter LanguageStringDataToDisplayNameConverter { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var languageStringData = DictionaryValueConverter != null
                ? DictionaryValueConverter.Convert(value, targetType, parameter, culture)
                : null;

            return LanguageStringDataToDisplayNameConverter?.Convert(languageStringData, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
