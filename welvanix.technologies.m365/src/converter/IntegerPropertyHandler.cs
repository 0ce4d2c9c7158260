/*
 * Converts a nullable int property to one string and parses it back.
 */
using System;
using System.Linq;
using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter
{
    public class IntegerPropertyHandler : EntityPropertyHandler
    {
        public IntegerPropertyHandler()
        {
            IsSingleValue = true;

            DataType = 1; // int
            // A value that is not an int gives null.
            ConvertToPropertyDataValues = value => (value as int?)?.ToString().GetArray();
            // Name is read when the setter runs, not when it is built; a null or empty array
            // throws ArgumentException, and non-numeric text makes int.Parse throw
            // FormatException.
            ConvertToPropertyObjectValue = values => int.Parse(values?.FirstOrDefault() ?? throw new ArgumentException($"property '{Name}' -> unable to parse null values to integer in"));
        }
    }
}
