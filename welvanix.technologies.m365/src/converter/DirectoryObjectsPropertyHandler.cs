/*
 * Converts a list of Graph directory objects into their ids for a multi-value property. It
 * converts ids back into DirectoryObject instances that carry only Id. Any other input type gives
 * null.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.Graph.Models;

using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter;

public sealed class DirectoryObjectsPropertyHandler : EntityPropertyHandler
{
    public DirectoryObjectsPropertyHandler()
    {
        IsSingleValue = false;
        DataType = 101; // directory object ids

        ConvertToPropertyDataValues =
            value => value is not List<DirectoryObject> owners ? null : owners.GetIds();

        ConvertToPropertyObjectValue = values => values?.Select(value => new DirectoryObject { Id = value }).ToList();
    }
}
