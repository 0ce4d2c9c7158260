/*
 * Maps a boolean property to and from one string value.
 */
using System;
using System.Linq;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public sealed class BoolPropertyHandler : EntityPropertyHandler
    {
        public BoolPropertyHandler()
        {
            DataType = 0; // bool
            IsSingleValue = true;
            ConvertToPropertyDataValues = value => value?.ToString().GetArray();
            // Convert.ToBoolean ignores case, gives false for a null first entry and throws
            // FormatException on any other text.
            ConvertToPropertyObjectValue = values => Convert.ToBoolean(values.FirstOrDefault());
        }
    }
}
