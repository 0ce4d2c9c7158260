/*
 * Stores one string value and converts back to the first stored value. Null or empty input gives
 * null.
 */
using System.Linq;

using welvanix.technologies.m365.extensions;
using welvanix.technologies.m365.resources;

namespace welvanix.technologies.m365.converter;

public sealed class StringPropertyHandler : EntityPropertyHandler
{
    public StringPropertyHandler()
    {
        IsSingleValue = true;
        DataType = 3; // string

        ConvertToPropertyDataValues = value => (value as string).GetArray<string>();

        ConvertToPropertyObjectValue = values => values?.FirstOrDefault();
    }
}
