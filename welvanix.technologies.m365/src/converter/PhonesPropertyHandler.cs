/*
 * Maps each Graph phone entry to its number for a multi-value string property; input that is not a
 * phone list gives null.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Graph.Models;

namespace welvanix.technologies.m365.converter;

public sealed class PhonesPropertyHandler : EntityPropertyHandler
{
    public PhonesPropertyHandler()
    {
        IsSingleValue = false;
        DataType = 3; // string

        ConvertToPropertyDataValues = value => value is not List<Phone> phoneList ? null
            : phoneList?.Select(phone => phone.Number).ToArray();
    }
}
