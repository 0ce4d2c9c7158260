/*
 * Builds a multi-line status text from system health data. For each component with a microservice
 * in Setup state, it takes that component's first Setup or Error microservice message. It
 * localizes each message through the injected converter and joins them with newlines. With no
 * health data, or no such component, it returns the fixed CaroIsGettingThingsDone resource string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using welvanix.core.framework.constants.system;
using welvanix.core.framework.data.localization;
using welvanix.core.framework.data.system;

namespace welvanix.core.configuration.ui.valueConverters
{
    /// <summary>
    /// Converts from <see cref="SystemHealthData"/> to <see cref="string"/>.
    /// </summary>
    [ValueConversion(sourceType: typeof(SystemHealthData), targetType: typeof(string))]
    public sealed class HealthStateSetupMessageConverter : IValueConverter
    {
        /// <summary>
        /// Must be set before Convert sees data with setup messages, because it is called without a
        /// null check.
        /// </summary>
        public IValueConverter LanguageStringDataToDisplayNameConverter { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is SystemHealthData systemHealth))
                return StringResources.CaroIsGettingThingsDone;

            // The filter keeps only components that have a Setup microservice, so FirstOrDefault
            // always finds one. If an Error microservice comes earlier in the list, its message is
            // taken instead.
            LanguageStringData[] messageStringDataItems = systemHealth.Components.Where(
                    c => c.MicroServices.Any(
                        ms => ms.ServiceHealthState == HealthStates.Setup))
                .ToArray()
                .Select(c => c.MicroServices.FirstOrDefault(
                        ms => ms.ServiceHealthState == HealthStates.Setup
                           || ms.ServiceHealthState == HealthStates.Error)
                    ?.Message)
                .ToArray();

            if (messageStringDataItems.Length == 0)
                return StringResources.CaroIsGettingThingsDone;

            object[] messageDisplayNames = messageStringDataItems.Select(
                    m => LanguageStringDataToDisplayNameConverter.Convert(
                        value: m, targetType, parameter, culture))
                .ToArray();

            // Each localized message goes on its own line, in component order.
            string result = string.Join(Environment.NewLine, values: messageDisplayNames);

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
