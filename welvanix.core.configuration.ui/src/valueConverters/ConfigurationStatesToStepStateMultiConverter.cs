/*
 * Folds several bound configuration states into one step state. Any Fail makes the step
 * NeedConfiguration; otherwise it is Configured only when every ConfigurationState among the
 * values is Pass. OfType skips values of other types, so an array with no ConfigurationState at
 * all reads Configured, and a null array gives None.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using welvanix.core.configuration.ui.controls;
using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(typeof(ConfigurationState[]), typeof(StepState))]
    public sealed class ConfigurationStatesToStepStateMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null) { return StepState.None; }

            if (values.OfType<ConfigurationState>().Any(state => state == ConfigurationState.Fail))
            {
                return StepState.NeedConfiguration;
            }

            // Example: {Pass, Checking} has no Fail and is not all Pass, so it falls through to
            // None.
            if (values.OfType<ConfigurationState>().All(state => state == ConfigurationState.Pass))
            {
                return StepState.Configured;
            }

            return StepState.None;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
