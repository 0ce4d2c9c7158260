/*
 * Reads the Enabled count of license units as a single integer value. Returns null for other input
 * types or an unset count, with no back-conversion.
 */
using Microsoft.Graph.Models;

using welvanix.technologies.m365.extensions;

namespace welvanix.technologies.m365.converter;

public sealed class PrepaidUnitsEnabledPropertyHandler : IntegerPropertyHandler
{
    public PrepaidUnitsEnabledPropertyHandler()
    {
        ConvertToPropertyDataValues = value => value is not LicenseUnitsDetail licenseUnit ? null
            : licenseUnit.Enabled?.ToString().GetArray();
        ConvertToPropertyObjectValue = null;
    }
}
