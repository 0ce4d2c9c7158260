/*
 * Copies a string list into an array for a multi-value property and back into a new list. Non-list
 * input gives null.
 */
using System.Collections.Generic;
using System.Linq;

using welvanix.technologies.m365.resources;

namespace welvanix.technologies.m365.converter;

public sealed class StringListPropertyHandler : EntityPropertyHandler
{
    public StringListPropertyHandler()
    {
        IsSingleValue = false;
        DataType = 3; // string

        ConvertToPropertyDataValues = value => value is not List<string> list ? null
            : list.ToArray();

        ConvertToPropertyObjectValue = values => values?.ToList();
    }
}
