/*
 * One-way WPF converter from ConfigurationState to the StepState used by step controls.
 * ConvertBack throws, so a binding using it must not write back.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using welvanix.core.configuration.ui.controls;
using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.valueConverters
{
    [ValueConversion(sourceType: typeof(ConfigurationState), targetType: typeof(StepState))]
    public sealed class ConfigurationStateToStepStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ConfigurationState state;

            // Null or any other type throws ArgumentException rather than returning a fallback.
            if (value is ConfigurationState s)
                state = s;
            else
                throw new ArgumentException(message: $"The {nameof(targetType)} must be {nameof(ConfigurationState)}");

            // Only Fail and Pass give a non-None result: Fail becomes NeedConfiguration and Pass
            // becomes Configured. Checking, Unknown, None and any other value all become
            // StepState.None.
            return state switch
            {
                ConfigurationState.Checking => StepState.None,
                ConfigurationState.Fail => StepState.NeedConfiguration,
                ConfigurationState.Pass => StepState.Configured,
                _ => StepState.None
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
