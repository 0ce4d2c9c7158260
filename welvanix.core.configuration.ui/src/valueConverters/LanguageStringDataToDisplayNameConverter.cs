using System;
using System.Globalization;
using System.Windows.Data;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.extensions;
using welvanix.core.framework.interfaces.localization;

namespace welvanix.core.configuration.ui.valueConverters
{
    /// <summary>
    /// Converts from <see cref="LanguageStringData"/> to <see cref="string"/>.
    /// </summary>
    [ValueConversion(sourceType: typeof(LanguageStringData), targetType: typeof(string))]
    public sealed class LanguageStringDataToDisplayNameConverter : IValueConverter
    {
        /// <summary>
        /// Gets or sets the service that allows retrieving a language string with
        ///  id defined by '<see cref="LanguageStringData"/> parameter' in the current UI culture.
        /// </summary>
        public ILanguageStrings LanguageStrings { get; set; }

        /// <summary>
        /// The culture argument is ignored. Both cases look the string up in
        /// CultureInfo.CurrentUICulture.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                // Convert from `LanguageStringData`
                case LanguageStringData languageStringData:
                    // Returns null when LanguageStrings has not been set.
                    return LanguageStrings?.GetLanguageString(languageString: languageStringData, cultureInfo: CultureInfo.CurrentUICulture);

                // Convert from Int to LanguageStringData.
                case int messageId:
                    // An int is treated as a message id and turned into a LanguageStringData
                    // before the lookup.
                    return LanguageStrings?.GetLanguageString(languageString: messageId.ToLanguageString(), cultureInfo: CultureInfo.CurrentUICulture);

                // Any other type, including null, gives null, so the target shows nothing.
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
