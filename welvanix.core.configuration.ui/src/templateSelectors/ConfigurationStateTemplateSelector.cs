/*
 * Maps a ConfigurationState value to one of five templates so each check state can be shown
 * differently. Items that are not a ConfigurationState, including null, fall back to
 * DefaultTemplate.
 */
using System.Windows;
using System.Windows.Controls;
using welvanix.core.configuration.ui.types;

namespace welvanix.core.configuration.ui.templateSelectors
{
    /// <summary>
    /// Selects DataTemplate based on the type of the object.
    /// </summary>
    public sealed class ConfigurationStateTemplateSelector : DataTemplateSelector
    {
        public DataTemplate NoneTemplate { get; set; }
        public DataTemplate NotTestedTemplate { get; set; }
        public DataTemplate CheckingTemplate { get; set; }
        public DataTemplate FailTemplate { get; set; }
        public DataTemplate PassTemplate { get; set; }
        public DataTemplate DefaultTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            ConfigurationState state;

            // The pattern match also rejects null and boxed values of other types, so only a real
            // ConfigurationState reaches the switch.
            if (item is ConfigurationState s)
                state = s;
            else
                return DefaultTemplate;

            switch (state)
            {
                // Unknown uses the not-tested template rather than a template of its own name.
                case ConfigurationState.Unknown:
                    return NotTestedTemplate;

                case ConfigurationState.None:
                    return NoneTemplate;

                case ConfigurationState.Checking:
                    return CheckingTemplate;

                case ConfigurationState.Fail:
                    return FailTemplate;

                case ConfigurationState.Pass:
                    return PassTemplate;
            }

            // Reached for any enum value not listed above, for example an undefined number cast to
            // ConfigurationState.
            return DefaultTemplate;
        }
    }
}
