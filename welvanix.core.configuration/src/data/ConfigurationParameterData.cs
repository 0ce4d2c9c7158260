/*
 * Describes one configuration setting: its key, a localized label and description, whether its
 * input is hidden, and its value type. It also holds the delegates that check the value against
 * the whole configuration and convert it to and from text.
 */
using System;
using System.Collections.Generic;

using welvanix.core.framework.data.localization;

namespace welvanix.core.configuration.data
{
    public sealed class ConfigurationParameterData
    {
        public string Name { get; set; }

        public LanguageStringData Label { get; set; }

        public LanguageStringData Description { get; set; }

        public bool HideInputValue { get; set; }

        public Type DataType { get; set; }

        public Func<object, Dictionary<string, object>, LanguageStringData> Validator { get; set; }

        public Func<string, object> ConvertFromString { get; set; }

        public Func<object, string> ConvertToString { get; set; }
    }
}
