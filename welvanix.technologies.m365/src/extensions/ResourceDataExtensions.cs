using System.Linq;
using welvanix.technologies.core.data.scanner;

namespace welvanix.technologies.m365.extensions;

/// <summary>
///     Extensions for <see cref="ResourceData"/>.
/// </summary>
public static class ResourceDataExtensions
{
    /// <summary>
    ///     Remove all PropertyData entries that only have empty values
    /// </summary>
    public static void RemoveEmptyPropertyData(this ResourceData resourceData) => 
        resourceData.Properties = resourceData.Properties?
                                              .Where(property => property.Values?.Any(propertyValue => propertyValue != null) == true)
                                              .ToArray();
}
