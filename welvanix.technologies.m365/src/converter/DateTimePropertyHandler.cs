/*
 * Converts a date-time property to one string and parses it back as a DateTimeOffset.
 */
using System;
using System.Linq;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public class DateTimePropertyHandler : EntityPropertyHandler
    {
        public DateTimePropertyHandler()
        {
            IsSingleValue = true;

            DataType = 3; // string
            ConvertToPropertyDataValues = value => value?.ToString().GetArray();
            // A null array, an empty one or a null first entry all give null; any other text must
            // parse or DateTimeOffset.Parse throws FormatException.
            ConvertToPropertyObjectValue = values => values?.FirstOrDefault() == null ? null : (DateTimeOffset?) DateTimeOffset.Parse(values?.FirstOrDefault());
        }
    }
}
